namespace DORTELIN.XControls.Enum
{
    /// <summary>
    /// The place of an element within a row of sibling elements, so a template can round only the
    /// outer corners of a group. Single is an element that is both first and last.
    /// </summary>
    public enum ElementPosition
    {
        First,
        Middle,
        Last,
        Single
    }
}
