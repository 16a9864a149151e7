/*
 * Picks which side of a Thickness the converter fills from its input.
 */
namespace SytaVel.Util.Converter
{
    public enum ThicknessConverterMode : int
    {
        Left = 0,
        Right,
        Bottom,
        Top
    }
}
