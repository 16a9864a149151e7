
/*
 * Describes a handling action whose single Operation enum, persisted as text, selects one of five
 * steps and defaults to SafeState.
 */
namespace PririVik.Renletia.DataModel {
  [RenletiaClassMapping("aHandling")]
  public class aHandling : aBase {

    public enum Operations {
      SafeState,
      CloseGate,
      RemoveSample,
      InsertSample_TemplateBased,
      InsertKnownSample
    }

    private Operations _operation = Operations.SafeState;

    [RenletiaPropertyMapping("Operation", RenletiaDataTypes.Text)]
    public Operations Operation {
      get {
        return _operation;
      }
      set {
        SetFieldValue(ref _operation, value);
      }
    }

  }
}
