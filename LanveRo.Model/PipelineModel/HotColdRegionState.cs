namespace LanveRo.Model.PipelineModel
{
    using System;

    /// <summary>
    /// Picks how the hot and cold regions of a trace are set: by hand or by a named strategy.
    /// </summary>
    public enum HotColdRegionState
    {
        Manual,

        /// <summary>
        /// The used merging strategy is {nameof(MergeHotColdRegionDefaultFluorescenceModel)} found in Pipeline/LanveRo.Model/AnalysisModel.cs
        /// The merging strategy is different from the user defined onTime strategy and should probably not even be exposed to the UI
        /// </summary>
        [Obsolete]
        Thermophoresis,

        /// <summary>
        /// The used merging strategy is {nameof(MergeHotColdRegionTJumpModel)} found in Pipeline/LanveRo.Model/AnalysisModel.cs
        /// The merging strategy is different from the user defined onTime strategy and should probably not even be exposed to the UI
        /// </summary>
        [Obsolete]
        TJump,

        /// <summary>
        /// Obsolete, along with Thermophoresis and TJump, so new code should use Manual or
        /// DefaultOnTime.
        /// </summary>
        [Obsolete]
        ThermophoresisAndTJump,

        /// <summary>
        /// The default is a region 1seconds after the beginning of the On-Phase (position) onwards to half of the On-Phase (position) to be used as STDEV for the Phase.
        /// This corresponts to the classic analysis in the first LanveRo version.
        /// </summary>
        DefaultOnTime,
    }
}
