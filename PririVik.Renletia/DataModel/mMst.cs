/*
 * Holds an measurement's nominal phase durations, power, position, recorded trace and measured
 * phase-2 duration as mapped properties that start as NaN or null. GenerateContentBasedUniqueSqlId
 * derives the SqlId from content rather than leaving it to be generated: it hashes the start time
 * and trace values with MD5 and turns the 16-byte digest into a Guid string. It must run before
 * the instance first receives an SqlId, and it needs either a start time or a non-empty trace.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using PririVik.Renletia.DataModel.Types;
using BrinoZo;

namespace PririVik.Renletia.DataModel {
  [RenletiaClassMapping("mMst", 4)]
  public class mMst : mBase {

    private double _nominalDurationOfPhase1 = double.NaN;
    [RenletiaPropertyMapping("NominalDurationOfPhase1", RenletiaDataTypes.Double)]
    public double NominalDurationOfPhase1 {
      get {
        return _nominalDurationOfPhase1;
      }
      set {
        SetFieldValue(ref _nominalDurationOfPhase1, value);
      }
    }

    private double _nominalDurationOfPhase2 = double.NaN;
    [RenletiaPropertyMapping("NominalDurationOfPhase2", RenletiaDataTypes.Double)]
    public double NominalDurationOfPhase2 {
      get {
        return _nominalDurationOfPhase2;
      }
      set {
        SetFieldValue(ref _nominalDurationOfPhase2, value);
      }
    }

    private double _nominalDurationOfPhase3 = double.NaN;
    [RenletiaPropertyMapping("NominalDurationOfPhase3", RenletiaDataTypes.Double)]
    public double NominalDurationOfPhase3 {
      get {
        return _nominalDurationOfPhase3;
      }
      set {
        SetFieldValue(ref _nominalDurationOfPhase3, value);
      }
    }

    private double _mstPower = double.NaN;
    [RenletiaPropertyMapping("MstPower", RenletiaDataTypes.Double)]
    public double MstPower {
      get {
        return _mstPower;
      }
      set {
        SetFieldValue(ref _mstPower, value);
      }
    }

    /// <summary>
    /// The position, trace and true-duration mappings are marked isNonQueryable and not
    /// consolidable, unlike the nominal durations and power.
    /// </summary>
    private double _positionX = double.NaN;
    [RenletiaPropertyMapping("PositionX", RenletiaDataTypes.Double, isNonQueryable:true, isConsolidable:false)]
    public double PositionX {
      get {
        return _positionX;
      }
      set {
        SetFieldValue(ref _positionX, value);
      }
    }

    private double _positionY = double.NaN;
    [RenletiaPropertyMapping("PositionY", RenletiaDataTypes.Double, isNonQueryable:true, isConsolidable:false)]
    public double PositionY {
      get {
        return _positionY;
      }
      set {
        SetFieldValue(ref _positionY, value);
      }
    }

    private double _positionZ = double.NaN;
    [RenletiaPropertyMapping("PositionZ", RenletiaDataTypes.Double, isNonQueryable:true, isConsolidable:false)]
    public double PositionZ {
      get {
        return _positionZ;
      }
      set {
        SetFieldValue(ref _positionZ, value);
      }
    }

    private ListOfTfSingles _mstTrace;
    [RenletiaPropertyMapping("MstTrace", RenletiaDataTypes.Blob, isNonQueryable:true, isConsolidable:false)]
    public ListOfTfSingles MstTrace {
      get {
        return _mstTrace;
      }
      set {
        SetFieldValue(ref _mstTrace, value);
      }
    }

    private double _trueDurationOfPhase2 = double.NaN;
    [RenletiaPropertyMapping("TrueDurationOfPhase2", RenletiaDataTypes.Double, isNonQueryable:true, isConsolidable:false)]
    public double TrueDurationOfPhase2 {
      get {
        return _trueDurationOfPhase2;
      }
      set {
        SetFieldValue(ref _trueDurationOfPhase2, value);
      }
    }

    /// <summary>
    /// On any refusal it logs an error through the trace source and returns, leaving SqlId
    /// unchanged, instead of throwing.
    /// </summary>
    public void GenerateContentBasedUniqueSqlId() {
      if(_sqlId!=null) {
        PririVik.Renletia.Helper.Logging.TheTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, "Shouldn't call UseContentBasedUniqueSqlId() on instances which have already been persisted into a datastorage!");
        return;
      }
      // Only when UtcStarted is still DateTime.MinValue does a missing trace block hashing; with a
      // real start time and no trace, just the 8 tick bytes are hashed.
      if(UtcStarted==System.DateTime.MinValue) {
        // Any with an always-true predicate simply tests that the trace has at least one point.
        if(MstTrace==null || !MstTrace.Any(tPoint => true)) {
          PririVik.Renletia.Helper.Logging.TheTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, "There's no content from which to generate a hash-code to be used as a unique SqlId. Did you forget to populate the values before calling UseContentBasedUniqueSqlId() on this instance?");
          return;
        }
      }
      var contentData = new List<byte>();
      // The byte order is fixed: start ticks first, then all TValues, then all FValues, so
      // identical content always yields the same bytes and hence the same id.
      contentData.AddRange(System.BitConverter.GetBytes(UtcStarted.Ticks));
      if(MstTrace!=null && MstTrace.Any(tPoint => true)) {
        MstTrace.TValues.ForEach(tValue => contentData.AddRange(System.BitConverter.GetBytes(tValue)));
        MstTrace.FValues.ForEach(fValue => contentData.AddRange(System.BitConverter.GetBytes(fValue)));
      }
      // MD5 yields exactly 16 bytes, the length the Guid byte-array constructor needs, so the
      // digest maps one-to-one to a Guid string.
      var md5Hash = MD5.Create().ComputeHash(contentData.ToArray());
      SqlId=new System.Guid(md5Hash).ToString();
    }

  }
}
