namespace PririVik.Renletia.DataModel
{
  using System;

  /// <summary>
  /// A project of the analysis application.
  /// </summary>
  [RenletiaClassMapping(TableName, Schema_0__InitialSchema)]
  public class Project : ProjectItemBase
  {
    public const String TableName = "Project";
    public const Int32 Schema_0__InitialSchema = 0;

    /// <summary>
    /// Empty rather than null means no item is selected yet.
    /// </summary>
    private string _selectedProjectItemSqlId = String.Empty;

    /// <summary>
    /// Reference to project item last selected by user - used to display the same item, e.g.  affinity analysis or run, when project is reloaded.
    /// </summary>
    [RenletiaPropertyMapping("SelectedProjectItemSqlId", RenletiaDataTypes.Text, false, true)]
    public String SelectedProjectItemSqlId
    {
      get { return _selectedProjectItemSqlId; }
      set { SetFieldValue(ref _selectedProjectItemSqlId, value); }
    }
  }
}
