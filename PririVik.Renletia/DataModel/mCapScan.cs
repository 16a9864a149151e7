/*
 * Persists a capillary scan measurement on top of mBase: the scan axis, the direction, whether to
 * update the capillary center position, the scan speed, the recorded trace and a center position
 * in mm.
 */
namespace PririVik.Renletia.DataModel
{
  using System;
  using PririVik.Renletia.DataModel.Types;

  [RenletiaClassMapping(TableName, Schema_4__AlongAxisDirections)]
  public class mCapScan : mBase
  {
    //schema 4
    //
    //Changes:
    //AlongTheCapillary: from bool to AlogAxis(Enum)-> None, X, Y, Z
    //
    //0:None,
    //1:X
    //2:Y
    //3:Z

    public enum AlongAxisDirections
    {
      /// <summary>
      /// Explicit values fix the numbers 0 to 3, so reordering the members does not change them.
      /// </summary>
      None = 0,
      X = 1,
      Y = 2,
      Z = 3
    }

    // Declare shared members (don't use instance variables):
    public const String TableName = "mCapScan";
    public const Int32 InitialSchemaVersion = 0;
    public const Int32 Schema_4__AlongAxisDirections = 4;
    

    private AlongAxisDirections _alongAxis;

    /// <summary>
    /// Mapped with RenletiaDataTypes.Text even though the enum has explicit integer values.
    /// </summary>
    [RenletiaPropertyMapping("AlongAxis", RenletiaDataTypes.Text, false, true)]
    public AlongAxisDirections AlongAxis
    {
      get { return _alongAxis; }
      set { SetFieldValue(ref _alongAxis, value); }
    }

    // The setter as deserialization may set a null value
    private Nullable<bool> _reverseDirection = false;

    /// <summary>
    /// Readers must handle null separately from false, even though the field starts as false.
    /// </summary>
    [RenletiaPropertyMapping("ReverseDirection", RenletiaDataTypes.Boolean, true, true)]
    public Nullable<bool> ReverseDirection
    {
      get { return _reverseDirection; }
      set { SetFieldValue(ref _reverseDirection, value); }
    }

    private Boolean _updateCapillaryCenterPosition;
    [RenletiaPropertyMapping("UpdateCapillaryCenterPosition", RenletiaDataTypes.Boolean, false, true)]
    public bool UpdateCapillaryCenterPosition
    {
      get { return _updateCapillaryCenterPosition; }
      set { SetFieldValue(ref _updateCapillaryCenterPosition, value); }
    }

    private Double _scanSpeed = Double.NaN;

    [RenletiaPropertyMapping("ScanSpeed", RenletiaDataTypes.Double, true, true)]
    public Double ScanSpeed
    {
      get { return _scanSpeed; }
      set { SetFieldValue(ref _scanSpeed, value); }
    }

    private ListOfXyzfSingles _capScanTrace;

    [RenletiaPropertyMapping("CapScanTrace", RenletiaDataTypes.Blob, true, false)]
    public ListOfXyzfSingles CapScanTrace
    {
      get { return _capScanTrace; }
      set { SetFieldValue(ref _capScanTrace, value); }
    }

    /// <summary>
    /// The value is NaN until set, so an unset center position can be told apart from 0 mm.
    /// </summary>
    private Double _centerPosition = Double.NaN;

    /// <summary>
    /// Position of the capillary in [mm].
    /// </summary>
    [RenletiaPropertyMapping("CenterPosition", RenletiaDataTypes.Double, true, false)]
    public Double CenterPosition
    {
      get { return _centerPosition; }
      set { SetFieldValue(ref _centerPosition, value); }
    }

  }
}
