using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace LanbeLix.Grid
{
    /// <summary>
    /// Root of a column settings template: Setup fills a generated column from its view model
    /// (header, tooltip, binding, sort path), Shutdown lets go of the view model when the column is removed.
    /// </summary>
    public class DataGridColumnSettings : FrameworkElement
    {
        public void Setup(DataGridColumn column, IDataGridColumnSettingsViewModel viewModel)
        {
            DataContext = viewModel;
            column.Header = new TextBlock { Text = viewModel.Caption, ToolTip = viewModel.HeaderTooltip };
            column.SortMemberPath = viewModel.SortMemberPath;
            var boundColumn = column as DataGridBoundColumn;
            if (boundColumn != null && viewModel.BindingPath != null)
            {
                boundColumn.Binding = new Binding(viewModel.BindingPath) { Mode = viewModel.Mode, StringFormat = viewModel.BindingStringFormat };
            }
        }

        public void Shutdown()
        {
            DataContext = null;
        }
    }
}
