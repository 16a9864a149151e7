/*
 * Contracts for grid rows identified by a capillary position, with write-only selection, and for
 * column settings giving the binding path, mode, format, sort path and header text.
 */
namespace LanbeLix.Grid
{
    public interface IDataGridCapillaryViewModel
    {
        int CapillaryPosition { get; }
        bool IsSelected { set; }
    }

    public interface IDataGridColumnSettingsViewModel
    {
        int ColumnIndex { get; }
        System.Windows.Data.BindingMode Mode { get; }
        string Caption { get; }
        string BindingPath { get; }
        string BindingStringFormat { get; }
        string SortMemberPath { get; }

        string HeaderTooltip { get; }
    }
}
