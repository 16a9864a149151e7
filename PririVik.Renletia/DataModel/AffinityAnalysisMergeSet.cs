/*
 * Persists one merge set inside an affinity analysis: a reference to the owning AffinityAnalysis,
 * the set's index on that parent, and a color and marker shape. Each setter passes its backing
 * field to SetFieldValue. The parent getter resolves the reference through
 * LoadReferencedInstanceIfNeeded, which is inherited via ProjectItemBase.
 */
namespace PririVik.Renletia.DataModel
{
  using System;

  using PririVik.Renletia.DataModel.Types;

  [RenletiaClassMapping(TableName, InitialSchemaVersion)]
  public class AffinityAnalysisMergeSet : ProjectItemBase
  {
    public const String TableName = "AffinityAnalysisMergeSet";
    public const Int32 InitialSchemaVersion = 0;

    private AffinityAnalysis _parentAnalysis;
    [RenletiaPropertyMapping("ParentAnalysis", RenletiaDataTypes.Reference, true, true)]
    public AffinityAnalysis ParentAnalysis
    {
      // The field is passed by ref, so the helper can replace it before it is returned.
      get { return LoadReferencedInstanceIfNeeded(ref _parentAnalysis); }
      set { SetFieldValue(ref _parentAnalysis, value); }
    }
    
    private int _indexOnParentAnalysis;

    [RenletiaPropertyMapping("IndexOnParentAnalysis", RenletiaDataTypes.Integer, false, true)]
    public int IndexOnParentAnalysis
    {
      get { return _indexOnParentAnalysis; }
      set { SetFieldValue(ref _indexOnParentAnalysis, value); }
    }

    /// <summary>
    /// unchecked is required because 0xFF00AA00 (4278233600) exceeds Int32.MaxValue, so the stored
    /// default wraps to -16733696.
    /// </summary>
    private Int32 _color = unchecked((Int32)0xFF00AA00);

    [RenletiaPropertyMapping("Color", RenletiaDataTypes.Integer, false, true)]
    public Int32 Color
    {
      get { return _color; }
      set { SetFieldValue(ref _color, value); }
    }

    private MarkerShape _markerShape = MarkerShape.MarkerShapes.Cs;

    [RenletiaPropertyMapping("MarkerShape", RenletiaDataTypes.Text, false, true)]
    public MarkerShape MarkerShape
    {
      get { return _markerShape; }
      set { SetFieldValue(ref _markerShape, value); }
    }

  }


}
