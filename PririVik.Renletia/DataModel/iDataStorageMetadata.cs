/*
 * A key/value metadata entry whose Key is the record's SQL id itself.
 */
using System.Diagnostics;

namespace PririVik.Renletia.DataModel {
  [RenletiaClassMapping("iDataStorageMetadata")]
  public class iDataStorageMetadata : RenletiaBase {

    /// <summary>
    /// Instead of generating an id, saving returns the preset Key; Trace.Assert reports a null or
    /// empty key.
    /// </summary>
    protected override object GenerateNewSqlId() {
      Trace.Assert(!string.IsNullOrEmpty(_sqlId), "Attempting to save a iDataStorageMetadata entry whose Key value has not been set yet!");
      return _sqlId;
    }
    private string _value;

    /// <summary>
    /// Writes _sqlId directly, bypassing SetFieldValue, so changing the key is not routed like
    /// Value.
    /// </summary>
    public string Key {
      get {
        return _sqlId;
      }
      set {
        _sqlId = value;
      }
    }

    [RenletiaPropertyMapping("Value", RenletiaDataTypes.Text, isConsolidable:false)]
    public string Value {
      get {
        return _value;
      }
      set {
        SetFieldValue(ref _value, value);
      }
    }
  }
}
