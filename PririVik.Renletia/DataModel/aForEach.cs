namespace PririVik.Renletia.DataModel
{
  using System;
  using System.Collections.Generic;
  using Exceptions;
  using Helper.SQLManagement;

  /// <summary>
  /// Action that applies LoopedAction Iterations times.
  /// </summary>
  [RenletiaClassMapping(TableName, Schema_0__InitialSchema)]
  public class aForEach : aBase
  {
    public const String TableName = "aForEach";
    public const Int32 Schema_0__InitialSchema = 0; 

    private aBase _loopedAction;

    [RenletiaPropertyMapping("LoopedAction", RenletiaDataTypes.Reference, false, true)]
    public aBase LoopedAction
    {
      get { return LoadReferencedInstanceIfNeeded(ref _loopedAction); }
      set { SetFieldValue(ref _loopedAction, value); }
    }
    /// <summary>
    /// Defaults to one pass, so a new loop runs its action once.
    /// </summary>
    private Int32 _iterations = 1;

    [RenletiaPropertyMapping("Iterations", RenletiaDataTypes.Integer, false, true)]
    public Int32 Iterations
    {
      get { return _iterations; }
      set { SetFieldValue(ref _iterations, value); }
    }



    /// <summary>
    /// Copies LoopedAction first, then this loop, so the new aForEach is saved pointing at the
    /// fresh copy instead of the template's action.
    /// </summary>
    public override aBase CreateAndSaveTemplateBasedCopy(TransactionScope transactionScopeOnTargetStorage, aBase parentAction, Int32 indexOnParentAction, IDictionary<tContainer, List<tContainer>> bottomMostContainerCache = null)
    {
      // Without a looped action there is nothing to copy, so this fails instead of saving an empty
      // loop.
      if (LoopedAction == null)
      {
        throw new RenletiaException("Cannot create a template-based copy of an aForEach which is not referencing any LoopedAction!");
      }

      //CreateAndSaveTemplateBasedCopy of LoopedAction but DO NOT set original LoopedAction as parent since the copy represents no separate action of this process!
      aBase loopedCopy = LoopedAction.CreateAndSaveTemplateBasedCopy(transactionScopeOnTargetStorage, null, 0, bottomMostContainerCache);

      //keep original action
      aBase original = LoopedAction;

      //store copy within the new aForEach
      LoopedAction = loopedCopy;

      //create a copy of this aForEach
      var copy = base.CreateAndSaveTemplateBasedCopy(transactionScopeOnTargetStorage, parentAction, indexOnParentAction, bottomMostContainerCache) as aForEach;
      //copy's LoopedAction now is a template based copy of original

      //Reset LoopedAction w/ the original object 
      LoopedAction = original;

      // On return this instance references its original LoopedAction again; only the copy holds
      // loopedCopy.
      return copy;
    }
  }
}
