/*
 * Units in which a response evaluator can report its response values.
 */
namespace LanveRo.Model.PipelineModel
{
    public enum ResponseUnitType
    {
        Response,
        RawFluorescence,
        BleachingRate,
    }
}
