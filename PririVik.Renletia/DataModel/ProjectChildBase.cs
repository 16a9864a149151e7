/*
 * Adds a parent Project reference and the item's index on that project to ProjectItemBase
 * subclasses such as AffinityControlSession.
 */
namespace PririVik.Renletia.DataModel
{
  public abstract class ProjectChildBase : ProjectItemBase
  {
    private Project _parentProject;
    /// <summary>
    /// The mapped names are "ParecaldaLio" and "IndexOnParecaldaLio", not the C# property names.
    /// </summary>
    [RenletiaPropertyMapping("ParecaldaLio", RenletiaDataTypes.Reference, true, true)]
    public Project ParentProject
    {
      get { return LoadReferencedInstanceIfNeeded(ref _parentProject); }
      set { SetFieldValue(ref _parentProject, value); }
    }

    private int _indexOnParentProject;

    [RenletiaPropertyMapping("IndexOnParecaldaLio", RenletiaDataTypes.Integer, false, true)]
    public int IndexOnParentProject
    {
      get { return _indexOnParentProject; }
      set { SetFieldValue(ref _indexOnParentProject, value); }
    }
  }
}
