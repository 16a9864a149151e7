/*
 * Settings holder for one generated DataGrid column: where it goes, binding mode, caption, binding
 * path and format, sort path and header tooltip.
 */
using System.Windows.Data;

namespace LanbeLix.Grid
{
    public class DataGridColumnSettingsViewModel : IDataGridColumnSettingsViewModel
    {
        public DataGridColumnSettingsViewModel()
        {
            // A value of -1 makes DataGridColumns append the column; a non-negative value inserts
            // it at that index. The mode defaults to TwoWay.
            ColumnIndex = -1;
            Mode = BindingMode.TwoWay;
        }
        public int ColumnIndex { get; set; }
        public BindingMode Mode { get; set; }
        public string Caption { get; set; }
        public string BindingPath { get; set; }
        public string BindingStringFormat { get; set; }
        public string SortMemberPath { get; set; }
        public string HeaderTooltip { get; set; }
    }
}
