using System;
using System.ComponentModel;
using System.Diagnostics;
using static PririVik.Renletia.Helper.Logging;

namespace PririVik.Renletia.DataModel.Types {
  /// UI-research supplied data (see GG-3782), describing what distinct shapes are
  /// used for graph markers.
  ///  01  ○ circle, empty
  ///   02  ● circle, solid
  ///  03  □ square, empty
  ///   04  ■ square, solid
  ///   05  ◇ diamond, empty
  ///   06  ◆ diamond solid
  ///   07  △ triangle, empty, pointing upward
  ///   08  ▲ triangle, solid, pointing upward
  ///   09  ▽ triangle, empty, pointing downwards
  ///   10  ▼ triangle, solid, pointing downward
  ///   11  ◁ triangle, empty, pointing to the left
  ///   12  ◀ triangle, solid, pointing left
  ///   13  ▷ triangle, empty, pointing to the right
  ///   14  ▶ triangle, solid, pointing right
  ///   15  × cross
  ///   16  + plus
  [TypeConverter(typeof(MarkerShape))]
  public class MarkerShape : ExtendedEnumBase<MarkerShape.MarkerShapes, MarkerShape> {
    public enum MarkerShapes : int {
      unknown, // see MarkerShape.SingletonFactory implementation
      Ce,  // circle, empty
      Cs,  // circle, solid
      Se,  // square, empty
      Ss,  // square, solid
      De,  // diamond, empty
      Ds,  // diamond solid
      Teu, // triangle, empty, pointing upward
      Tsu, // triangle, solid, pointing upw
      Ted, // triangle, empty, pointing downwards
      Tsd, // triangle, solid, pointing downw
      Tel, // triangle, empty, pointing to the left
      Tsl, // triangle, solid, pointing left
      Ter, // triangle, empty, pointing to the right
      Tsr, // triangle, solid, pointing right
      X,   // cross
      P,   // plus
    }

    /// <summary>
    /// Builds the one instance for a stored SQL id and fills its display data from the matching
    /// enum member.
    /// </summary>
    protected override MarkerShape SingletonFactory(string sqlId) {
      var instance = new MarkerShape { SqlId = sqlId };
      // The switch reads the enum value that the base conversion gives for SqlId; the unknown case
      // covers both the literal "unknown" id and ids that map to it.
      switch ((MarkerShapes)instance) {
        case MarkerShapes.unknown:
          // Only the exact, case-sensitive "unknown" id gets the plain text; any other id that
          // lands here is appended so the stored value stays visible.
          if (MarkerShapes.unknown.ToString().Equals(sqlId, StringComparison.InvariantCulture)) {
            instance.Description = "Unknown marker-shape";
          } else {
            instance.Description = "Unknown marker-shape: " + sqlId;
          }
          instance.UnicodeSymbol = "⍰";
          break;
        case MarkerShapes.Ce: instance.Description = "Circle, empty"; instance.UnicodeSymbol = "○"; break;
        case MarkerShapes.Cs: instance.Description = "Circle, solid"; instance.UnicodeSymbol = "●"; break;
        case MarkerShapes.Se: instance.Description = "Square, empty"; instance.UnicodeSymbol = "□"; break;
        case MarkerShapes.Ss: instance.Description = "Square, solid"; instance.UnicodeSymbol = "■"; break;
        case MarkerShapes.De: instance.Description = "Diamond, empty"; instance.UnicodeSymbol = "◇"; break;
        case MarkerShapes.Ds: instance.Description = "Diamond, solid"; instance.UnicodeSymbol = "◆"; break;
        case MarkerShapes.Teu: instance.Description = "Triangle, empty, pointing upwards"; instance.UnicodeSymbol = "△"; break;
        case MarkerShapes.Tsu: instance.Description = "Triangle, solid, pointing upwards"; instance.UnicodeSymbol = "▲"; break;
        case MarkerShapes.Ted: instance.Description = "Triangle, empty, pointing downwards"; instance.UnicodeSymbol = "▽"; break;
        case MarkerShapes.Tsd: instance.Description = "Triangle, solid, pointing downwards"; instance.UnicodeSymbol = "▼"; break;
        case MarkerShapes.Tel: instance.Description = "Triangle, empty, pointing to the left"; instance.UnicodeSymbol = "◁"; break;
        case MarkerShapes.Tsl: instance.Description = "Triangle, solid, pointing to the left"; instance.UnicodeSymbol = "◀"; break;
        case MarkerShapes.Ter: instance.Description = "Triangle, empty, pointing to the right"; instance.UnicodeSymbol = "▷"; break;
        case MarkerShapes.Tsr: instance.Description = "Triangle, solid, pointing to the right"; instance.UnicodeSymbol = "▶"; break;
        case MarkerShapes.X: instance.Description = "Cross"; instance.UnicodeSymbol = "×"; break;
        case MarkerShapes.P: instance.Description = "Plus"; instance.UnicodeSymbol = "+"; break;
        // An enum member without a case fails hard here, so each new member needs its own case
        // with both texts.
        default:
          string msg = String.Format("Missing metadata for marker-shape '{0}'! " +
            "The programmer forgot to handle this type in MarkerShape.SingletonFactory()", sqlId);
          TheTraceSource.TraceEvent(TraceEventType.Critical, 10000, msg);
          throw new NotImplementedException(msg);
      }
      // Both texts must be non-blank; a case that leaves either empty fails here instead of
      // reaching the UI.
      if (String.IsNullOrWhiteSpace(instance.Description) || String.IsNullOrWhiteSpace(instance.UnicodeSymbol)) {
        TheTraceSource.TraceEvent(TraceEventType.Warning, 0, "MarkerShape sanity check failed.");
        throw new NotImplementedException("MarkerShape sanity check failed.");
      }
      return instance;
    }

    public string Description { get; private set; }

    public string UnicodeSymbol { get; private set; }

    // -----------------------------------------------------------------------
    // Provide implicit conversion operators to/from the wrapped enum type.
    // -----------------------------------------------------------------------

    public static implicit operator MarkerShape(MarkerShapes enumVal) {
      // The cast through the base type uses the base conversion, so each enum value gives its
      // shared instance rather than a new object.
      return (MarkerShape)(ExtendedEnumBase<MarkerShapes, MarkerShape>)enumVal;
    }

    public static implicit operator MarkerShapes(MarkerShape singletonObject) {
      return (MarkerShapes)(ExtendedEnumBase<MarkerShapes, MarkerShape>)singletonObject;
    }
  }
}
