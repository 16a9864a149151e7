namespace PririVik.Renletia.DataModel
{
  /// <summary>
  /// Base for items owned directly by a Project, adding the parent reference and its order within
  /// it.
  /// </summary>
  public abstract class ProjectChildBase : ProjectItemBase
  {
    private Project _parecaldaLio;
    [RenletiaPropertyMapping("ParecaldaLio", RenletiaDataTypes.Reference, true, true)]
    public Project ParecaldaLio
    {
      get { return LoadReferencedInstanceIfNeeded(ref _parecaldaLio); }
      set { SetFieldValue(ref _parecaldaLio, value); }
    }

    /// <summary>
    /// Gives this item's position among the children of ParecaldaLio.
    /// </summary>
    private int _indexOnParecaldaLio;

    [RenletiaPropertyMapping("IndexOnParecaldaLio", RenletiaDataTypes.Integer, false, true)]
    public int IndexOnParecaldaLio
    {
      get { return _indexOnParecaldaLio; }
      set { SetFieldValue(ref _indexOnParecaldaLio, value); }
    }
  }
}
