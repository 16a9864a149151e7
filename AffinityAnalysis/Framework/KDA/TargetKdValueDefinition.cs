namespace MO.AffinityAnalysis.Framework.KDA
{
    /// <summary>
    /// A target Kd value an analysis can be set to.
    /// </summary>
    public class TargetKdValueDefinition
    {
    }
}
