/*
 * Which dimensions a sizing restriction applies to: width, height, or both.
 */
namespace LanbeLix
{
    public enum SizeDisablingDirection
    {
        OnlyWidth, OnlyHeight, WidthAndHeight
    }
}
