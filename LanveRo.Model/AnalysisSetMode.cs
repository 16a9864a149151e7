/*
 * Choices of analysis set kind passed when building an analysis model.
 */
namespace LanveRo.Model
{
    public enum AnalysisSetMode
    {
        MST,
        InitialFluorescence,
    }
}
