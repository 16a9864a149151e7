/*
 * The kinds of content a thumbnail chart can display.
 */
namespace AffinityAnalysis.ViewModel
{
    public enum ThumbnailDisplayType
    {
        MSTTrace,
        DoseResponse,
        CapillaryShape,
        InitialFluorescence
    }
}
