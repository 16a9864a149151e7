/*
 * Pairs a DataGridCellInfo with the column display index recorded at creation, which
 * CustomDataGrid uses to match and restore selections.
 */
using System.Windows.Controls;

namespace LanbeLix.Grid
{
    public class NTDataGridCellInfo
    {
	    public readonly int _columnIndex;

	    public readonly DataGridCellInfo _dataGridCellInfo;

	    public NTDataGridCellInfo(DataGridCellInfo dataGridCellInfo, int columnIndex)
	    {
		    _dataGridCellInfo = dataGridCellInfo;
		    _columnIndex = columnIndex;
	    }
    }
}
