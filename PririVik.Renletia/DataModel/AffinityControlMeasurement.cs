/*
 * Persists one measurement within an AffinityControlSession: its parent session and index, device
 * identifiers, a data storage file name, the topmost action and a text of layout chip SQL ids.
 * GetDevice derives the device from TopmostAction instead of storing it, so the device reported
 * follows whatever action is referenced.
 */
namespace PririVik.Renletia.DataModel
{
  using System;
  using PririVik.Renletia.DataModel.Types;
  using PririVik.Renletia.Helper.SQLManagement;

  [RenletiaClassMapping(TableName, InitialSchemaVersion)]
  public class AffinityControlMeasurement : ProjectItemBase
  {
    public const String TableName = "AffinityControlMeasurement";
    public const Int32 InitialSchemaVersion = 0; //Properties must correspond to entries as in RenletiaIndex.sql!

    private AffinityControlSession _parentSession;
    [RenletiaPropertyMapping("ParentSession", RenletiaDataTypes.Reference, false, false)]
    public AffinityControlSession ParentSession
    {
      get { return LoadReferencedInstanceIfNeeded(ref _parentSession); }
      set { SetFieldValue(ref _parentSession, value); }
    }

    private int _indexOnParentSession;
    [RenletiaPropertyMapping("IndexOnParentSession", RenletiaDataTypes.Integer, false, false)]
    public int IndexOnParentSession
    {
      get { return _indexOnParentSession; }
      set { SetFieldValue(ref _indexOnParentSession, value); }
    }

    private String _deviceMacAddress;
    [RenletiaPropertyMapping("DeviceMacAddress", RenletiaDataTypes.Text, false, false)]
    public String DeviceMacAddress
    {
      get { return _deviceMacAddress; }
      set { SetFieldValue(ref _deviceMacAddress, value); }
    }

    private String _deviceSerialNumber;
    [RenletiaPropertyMapping("DeviceSerialNumber", RenletiaDataTypes.Text, false, false)]
    public String DeviceSerialNumber
    {
      get { return _deviceSerialNumber; }
      set { SetFieldValue(ref _deviceSerialNumber, value); }
    }

    private String _dataStorageFileName;
    [RenletiaPropertyMapping("DataStorageFileName", RenletiaDataTypes.Text, false, false)]
    public String DataStorageFileName
    {
      get { return _dataStorageFileName; }
      set { SetFieldValue(ref _dataStorageFileName, value); }
    }

    private aBase _topmostAction;
    [RenletiaPropertyMapping("TopmostAction", RenletiaDataTypes.Reference, false, false)]
    public aBase TopmostAction
    {
      // Each read calls LoadReferencedInstanceIfNeeded with the backing field by ref.
      get { return LoadReferencedInstanceIfNeeded(ref _topmostAction); }
      set { SetFieldValue(ref _topmostAction, value); }
    }

    /// <summary>
    /// Several chip ids share one text column, and nothing here splits or joins them, so every
    /// reader and writer must agree on the format.
    /// </summary>
    private String _sqlIdsOfLayoutChips;

    [RenletiaPropertyMapping("SqlIdsOfLayoutChips", RenletiaDataTypes.Text, false, false)]
    public String SqlIdsOfLayoutChips
    {
      get { return _sqlIdsOfLayoutChips; }
      set { SetFieldValue(ref _sqlIdsOfLayoutChips, value); }
    }

    public tDevice GetDevice()
    {
      // Returns null when no topmost action is set instead of throwing. TopmostAction is read
      // twice here, so the loading helper runs on both reads.
      return TopmostAction == null ? null : TopmostAction.Device;
    }
  }
}
