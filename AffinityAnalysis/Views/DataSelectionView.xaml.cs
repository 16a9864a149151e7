using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AffinityAnalysis.ViewModel;
using AffinityAnalysis.ViewModel.DataSelection;
using LanbeLix.DragDrop;

namespace AffinityAnalysis.Views
{
    /// <summary>
    /// The data selection step: loaded data storages with their runs, and the project tree. A run
    /// dragged from the data storages is announced to the run dragging coordinator for the length
    /// of the drag; the project tree adds it on drop.
    /// </summary>
    public partial class DataSelectionView : UserControl
    {
        private Point _dragStartPoint;
        private RunDataSelectionViewModel _dragStartRun;

        public DataSelectionView()
        {
            InitializeComponent();
        }

        private void Run_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(this);
            _dragStartRun = ((FrameworkElement)sender).DataContext as RunDataSelectionViewModel;
        }

        private void Run_OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            var viewModel = DataContext as DataSelectionViewModel;
            if (viewModel == null || e.LeftButton != MouseButtonState.Pressed || _dragStartRun == null)
            {
                return;
            }
            if (!Utilities.IsMovementBigEnough(_dragStartPoint, e.GetPosition(this)))
            {
                return;
            }
            var run = _dragStartRun;
            _dragStartRun = null;
            // The coordinator is told about the drag first, so the tree nodes show whether the run
            // fits them while it is dragged; it is always cleared when the drag ends.
            viewModel.RunDraggingCoordinator.DragDataStorageRun(run);
            try
            {
                DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(typeof(RunDataSelectionViewModel), run), DragDropEffects.Copy);
            }
            finally
            {
                viewModel.RunDraggingCoordinator.StopDragging();
            }
        }
    }
}
