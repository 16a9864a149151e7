namespace PririVik.Renletia.DataModel
{
  using System;
  using System.Linq;
  using System.Security.Cryptography;
  using System.Text;
  using System.Globalization;
  using PririVik.Renletia.DataModel.Types;     

  /// <summary>
  /// Optics identified by type and serial number; its SqlId is derived from those two values.
  /// </summary>
  [RenletiaClassMapping(TableName, SchemaVersion0__InitialSchema)]    
  public class tOptics : RenletiaBase
  {
    // Declare shared members (don't use instance variables):
    public const String TableName = "tOptics";
    public const Int32 SchemaVersion0__InitialSchema = 0;
    private static readonly byte[] _guidPrefix = { 0xAA, 0xAA, 0xAA, 0xAA, 0x01, 0x0C };

    #region Default Constructor

    /// <summary>
    /// Parameterless constructor kept alongside the typed one, e.g. for creating instances before
    /// property values are filled in.
    /// </summary>
    public tOptics() { }

    /// <summary>
    /// Creates a tOptics with the specified type and serial number.
    /// </summary>
    /// <param name="opticsType">The optics type.</param>
    /// <param name="serialNumber">The serial number.</param>
    public tOptics(
      sOpticsType opticsType,
      String serialNumber
      )
    {
      OpticsType = opticsType;
      SerialNumber = serialNumber;
    }

    #endregion

    #region Properties

    #region Optics

    private String _serialNumber = String.Empty;

    [RenletiaPropertyMapping("SerialNumber", RenletiaDataTypes.Text, false, false)]
    public String SerialNumber
    {
      get { return _serialNumber; }
      // Setter is private because SerialNumber and OpticsType feed the SqlId and are set only in
      // the constructor.
      private set { SetFieldValue(ref _serialNumber, value); }
    }

    private sOpticsType _opticsType;

    [RenletiaPropertyMapping("OpticsType", RenletiaDataTypes.Text, false, false)]
    public sOpticsType OpticsType
    {
      get { return _opticsType; }
      private set { SetFieldValue(ref _opticsType, value); }
    }


    private Double _interFocusOffsetX;

    [RenletiaPropertyMapping("InterFocusOffsetX", RenletiaDataTypes.Double, false, false)]
    public Double InterFocusOffsetX
    {
      get { return _interFocusOffsetX; }
      set { SetFieldValue(ref _interFocusOffsetX, value); }
    }


    private Double _interFocusOffsetY;

    [RenletiaPropertyMapping("InterFocusOffsetY", RenletiaDataTypes.Double, false, false)]
    public Double InterFocusOffsetY
    {
      get { return _interFocusOffsetY; }
      set { SetFieldValue(ref _interFocusOffsetY, value); }
    }


    private Double _interFocusOffsetZ;

    [RenletiaPropertyMapping("InterFocusOffsetZ", RenletiaDataTypes.Double, false, false)]
    public Double InterFocusOffsetZ
    {
      get { return _interFocusOffsetZ; }
      set { SetFieldValue(ref _interFocusOffsetZ, value); }
    }


    /// <summary>
    /// For all practical purposes regarding the data model the optics states with serial number and type
    /// 0000 and unspecified have no special meaning. Instantiation of RenleTia still work as normal.
    /// This declaration merely serves as a convenient default within analyze, nt_control and nt_init.
    /// </summary>
    public static tOptics UnspecifiedOptics
    {
      get
      {
        String serialNumber = String.Empty;
        // A new object is built on every call, so callers never share or mutate one default.
        return new tOptics(sOpticsType.OpticsTypes.unknown, serialNumber)
          {
            Caption = "unspecified",
            InterFocusOffsetX = 0.0,
            InterFocusOffsetY = 0.0,
            InterFocusOffsetZ = 0.0

          };
      }
    }

    #endregion

    #endregion

    #region Protected Methods

    /// <summary>
    /// Deterministic id: the same type and serial always yield the same Guid, whatever their case.
    /// </summary>
    protected override object GenerateNewSqlId()
    {
      // Lower-cased with the invariant culture so that case or locale never changes the hash.
      string hashInput = (OpticsType.SqlId + SerialNumber).ToLower(CultureInfo.InvariantCulture);
      // Only 10 hash bytes are taken so that, with the 6-byte prefix, exactly 16 bytes reach the
      // Guid constructor.
      byte[] hashedInput = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(hashInput)).Take(10).ToArray();
      return new Guid(_guidPrefix.Concat(hashedInput).ToArray());
    }

    #endregion

  }

}
