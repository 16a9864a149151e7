namespace LanbeLix
{
    /// <summary>
    /// Checks converter inputs before they are cast: a value is valid only when it is of the
    /// expected type (so null and DependencyProperty.UnsetValue are not).
    /// </summary>
    public static class ConverterHelper
    {
        public static bool IsValidValueForConverter<T>(object value)
        {
            return value is T;
        }

        public static bool IsValidValuesForConverter<T1, T2, T3>(object[] values)
        {
            return values != null && values.Length == 3
                   && values[0] is T1 && values[1] is T2 && values[2] is T3;
        }
    }
}
