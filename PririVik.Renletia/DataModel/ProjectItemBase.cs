/*
 * Gives project items a Comments text that defaults to an empty string rather than null.
 */
namespace PririVik.Renletia.DataModel
{
  using System;

  public abstract class ProjectItemBase : RenletiaBase
  {
    private String _comments = String.Empty;

    [RenletiaPropertyMapping("Comments", RenletiaDataTypes.Text, false, true)]
    public String Comments
    {
      get { return _comments; }
      set { SetFieldValue(ref _comments, value); }
    }
  }
}
