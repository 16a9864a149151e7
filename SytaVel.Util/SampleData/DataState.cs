/*
 * Names four sample data states, numbered 0 (Live) to 3 (Warning).
 */
namespace SytaVel.Util.SampleData
{
    public enum DataState : int
    {
        Live = 0,
        Working,
        Error,
        Warning
    } ;
}
