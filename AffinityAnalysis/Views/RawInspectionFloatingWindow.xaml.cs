/*
 * Floating raw data inspection window whose visibility and owner follow its view model. Closing is
 * turned into setting IsVisible to false, a window that becomes visible while minimized is
 * restored, and pinning makes the main window its owner.
 */
using System;
using System.ComponentModel;
using System.Windows;
using AffinityAnalysis.ViewModel;
using DORTELIN.XControls;

namespace AffinityAnalysis.Views
{
    /// <summary>
    /// Interaction logic for RawInspectionFloatingWindow.xaml
    /// </summary>
    public partial class RawInspectionFloatingWindow : CustomWindow
    {
        public RawInspectionFloatingWindow()
        {
            InitializeComponent();

            // These handlers are hooked up for the lifetime of the window.
            Closing += OnClosing;
            IsVisibleChanged += OnIsVisibleChanged;
            DataContextChanged += OnDataContextChanged;
        }

        public RawDataInspectionViewModel ViewModel => (RawDataInspectionViewModel) DataContext;
        public Window MainWindow => Application.Current.MainWindow;

        private void OnClosing(object sender, CancelEventArgs cancelEventArgs)
        {
            // The close is cancelled, so the window object survives and can be shown again.
            cancelEventArgs.Cancel = true;
            // Intercept close behaviour and just hide the window directly. The close
            // will be handled via View model setting this to false. Doing it that way the MainWindow
            // evens closes its corresponding window itself.
            ViewModel.IsVisible = false;
        }
        
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (ViewModel.IsVisible && WindowState == WindowState.Minimized)
            {
                // The restore is queued at Background priority rather than done inside the
                // visibility change itself.
                Dispatcher.BeginInvoke((Action) (() => WindowState = WindowState.Normal), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            // Subscribes to the new view model so that later pin changes update the owner, and
            // applies the current pin state at once.
            ViewModel.PropertyChanged += ViewModelOnPropertyChanged;
            UpdateWindowOwner();
        }

        private void UpdateWindowOwner()
        {
            // An owned window stays above its owner and minimizes together with it.
            Owner = ViewModel.IsPinned ? MainWindow : null;
        }

        private void ViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == nameof(RawDataInspectionViewModel.IsPinned))
            {
                UpdateWindowOwner();
            }
        }
    }
}
