/*
 * Persists a control session that sits under a Project through ProjectChildBase and holds
 * references to an action template and a container template. AffinityControlMeasurement points
 * back to it through ParentSession.
 */
namespace PririVik.Renletia.DataModel
{
  using System;
  using PririVik.Renletia.DataModel.Types;
  using PririVik.Renletia.Exceptions;
  using PririVik.Renletia.Helper.SQLManagement;

  [RenletiaClassMapping(TableName, InitialSchemaVersion)]
  public class AffinityControlSession : ProjectChildBase
  {

    public const String TableName = "AffinityControlSession";
    public const Int32 InitialSchemaVersion = 0; //Properties must correspond to entries as in RenletiaIndex.sql!

    private aBase _actionTemplate;
    [RenletiaPropertyMapping("ActionTemplate", RenletiaDataTypes.Reference, false, true)]
    public aBase ActionTemplate
    {
      // Both template getters pass their field by ref to LoadReferencedInstanceIfNeeded, as the
      // other reference properties do.
      get { return LoadReferencedInstanceIfNeeded(ref _actionTemplate); }
      set { SetFieldValue(ref _actionTemplate, value); }
    }

    private tContainer _containerTemplate;
    [RenletiaPropertyMapping("ContainerTemplate", RenletiaDataTypes.Reference, false, true)]
    public tContainer ContainerTemplate
    {
      get { return LoadReferencedInstanceIfNeeded(ref _containerTemplate); }
      set { SetFieldValue(ref _containerTemplate, value); }
    }

  }
}
