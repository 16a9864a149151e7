using LanbeLix.Grid;

namespace AffinityAnalysis.ViewModel.CompareResults
{
    /// <summary>
    /// Holds information for one column of the <see cref="CompareSetGridViewModel"/> grid.
    /// </summary>
    public interface ICompareGridColumnInfo : IDataGridColumnSettingsViewModel
    {
        /// <summary>
        /// PrettyBindingPath of our current column, see <see cref="ModelPropertyGetter&lt;TModel&gt;.GetPrettyPropertyPath"/>
        /// </summary>
        string PrettyBindingPath { get; }

        /// <summary>
        /// True if the contend should be editable, false if the value is readonly.
        /// </summary>
        bool IsReadOnly { get; }
    }
}
