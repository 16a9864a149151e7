
/*
 * Describes a move action: a MoveType chooses among Absolute, Relative and Container, with target
 * coordinates X, Y and Z and per-axis speeds SpeedX, SpeedY and SpeedZ. All six doubles start as
 * NaN, so an axis left unset can be told apart from one set to zero. Every setter goes through the
 * inherited SetFieldValue.
 */
namespace PririVik.Renletia.DataModel {
  [RenletiaClassMapping("aMove")]
  public class aMove : aBase {

    public enum MoveTypes {
      Absolute,
      Relative,
      Container
    }

    /// <summary>
    /// Has no initializer, so a new instance starts as Absolute, the enum's first member.
    /// </summary>
    private MoveTypes _moveType;
    [RenletiaPropertyMapping("MoveType", RenletiaDataTypes.Text)]
    public MoveTypes MoveType {
      get {
        return _moveType;
      }
      set {
        SetFieldValue(ref _moveType, value);
      }
    }

    private double _x = double.NaN;
    [RenletiaPropertyMapping("X", RenletiaDataTypes.Double)]
    public double X {
      get {
        return _x;
      }
      set {
        SetFieldValue(ref _x, value);
      }
    }

    private double _y = double.NaN;
    [RenletiaPropertyMapping("Y", RenletiaDataTypes.Double)]
    public double Y {
      get {
        return _y;
      }
      set {
        SetFieldValue(ref _y, value);
      }
    }

    private double _z = double.NaN;
    [RenletiaPropertyMapping("Z", RenletiaDataTypes.Double)]
    public double Z {
      get {
        return _z;
      }
      set {
        SetFieldValue(ref _z, value);
      }
    }

    /// <summary>
    /// Unlike the coordinates, the three speed mappings are marked isNonQueryable.
    /// </summary>
    private double _speedX = double.NaN;
    [RenletiaPropertyMapping("SpeedX", RenletiaDataTypes.Double, isNonQueryable:true)]
    public double SpeedX {
      get {
        return _speedX;
      }
      set {
        SetFieldValue(ref _speedX, value);
      }
    }

    private double _speedY = double.NaN;
    [RenletiaPropertyMapping("SpeedY", RenletiaDataTypes.Double, isNonQueryable:true)]
    public double SpeedY {
      get {
        return _speedY;
      }
      set {
        SetFieldValue(ref _speedY, value);
      }
    }

    private double _speedZ = double.NaN;
    [RenletiaPropertyMapping("SpeedZ", RenletiaDataTypes.Double, isNonQueryable:true)]
    public double SpeedZ {
      get {
        return _speedZ;
      }
      set {
        SetFieldValue(ref _speedZ, value);
      }
    }

  }
}
