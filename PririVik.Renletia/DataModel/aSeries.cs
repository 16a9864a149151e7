/*
 * A series action groups child actions; its override copies a template series, then copies each
 * child under the new series in the same transaction scope.
 */
using System.Collections.Generic;
using PririVik.Renletia.Exceptions;
using PririVik.Renletia.Helper.SQLManagement;

namespace PririVik.Renletia.DataModel {
  [RenletiaClassMapping("aSeries")]
  public class aSeries : aBase {

    /// <summary>
    /// Matches the name given in the class mapping attribute.
    /// </summary>
    public const string TableName = "aSeries";

    public override aBase CreateAndSaveTemplateBasedCopy(TransactionScope transactionScopeOnTargetStorage,
                                                         aBase parentAction,
                                                         int indexOnParentAction,
                                                         IDictionary<tContainer,List<tContainer>> bottomMostContainerCache=null) {
      var childActions = GetChildActions();
      // The check runs before the base copy, so an empty template throws before anything is saved.
      if (childActions.Count == 0) {
        throw new RenletiaException(@"aSeries: There's no point in using a template which has no child-actions!");
      }
      var newParentAction = base.CreateAndSaveTemplateBasedCopy(transactionScopeOnTargetStorage, parentAction, indexOnParentAction, bottomMostContainerCache) as aSeries;
      // Each child keeps its own IndexOnParentAction, preserving order, and shares the transaction
      // scope and container cache, so a nested aSeries child repeats this copy in turn.
      foreach (var childAction in childActions) {
        childAction.CreateAndSaveTemplateBasedCopy(transactionScopeOnTargetStorage, newParentAction,
                                                   childAction.IndexOnParentAction, bottomMostContainerCache);
      }
      return newParentAction;
    }

  }
}
