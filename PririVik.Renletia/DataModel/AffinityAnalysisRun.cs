/*
 * Persists one run that belongs to an AffinityAnalysisMergeSet, one level below the merge set. It
 * holds the parent reference, the run's index on that parent, a color, a marker shape and a raw
 * data origin text. The merge set points to its AffinityAnalysis in the same way, so a run reaches
 * its analysis through ParentMergeSet.ParentAnalysis.
 */
namespace PririVik.Renletia.DataModel
{
  using System;
  using PririVik.Renletia.DataModel.Types;

  [RenletiaClassMapping(TableName, InitialSchemaVersion)]
  public class AffinityAnalysisRun : ProjectItemBase
  {
    public const String TableName = "AffinityAnalysisRun";
    public const Int32 InitialSchemaVersion = 0;

    private AffinityAnalysisMergeSet _parentMergeSet;
    [RenletiaPropertyMapping("ParentMergeSet", RenletiaDataTypes.Reference, true, true)]
    public AffinityAnalysisMergeSet ParentMergeSet
    {
      // Every read goes through LoadReferencedInstanceIfNeeded with the field by ref, so the
      // returned merge set may have been filled in by that helper rather than by the setter.
      get { return LoadReferencedInstanceIfNeeded(ref _parentMergeSet); }
      set { SetFieldValue(ref _parentMergeSet, value); }
    }

    private int _indexOnParentMergeSet;
    [RenletiaPropertyMapping("IndexOnParentMergeSet", RenletiaDataTypes.Integer, false, true)]
    public int IndexOnParentMergeSet
    {
      get { return _indexOnParentMergeSet; }
      set { SetFieldValue(ref _indexOnParentMergeSet, value); }
    }

    /// <summary>
    /// Same default as the merge set: 0xFF00AA00 wraps to -16733696 under unchecked.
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

   
    private string _rawDataOrigin = String.Empty; //null not allowed

    /// <summary>
    /// Stores raw data source locations of each individal run. 
    /// Data file sources are stored in DataStorage.
    /// </summary>
    [RenletiaPropertyMapping("RawDataOrigin", RenletiaDataTypes.Text, false, true)]
    public virtual string RawDataOrigin
    {
      // The property is virtual, so a subclass may override this getter and bypass the backing
      // field.
      get { return _rawDataOrigin; }
      set { SetFieldValue(ref _rawDataOrigin, value); }
    }


  }
}
