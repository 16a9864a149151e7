using System;
using System.ComponentModel;

namespace BrinoZo
{
    public static class EnumerationExtensions
    {
        public static string GetDescription(this Enum value)
        {
            // A combined flags value or an undefined number has no matching field, so fi is null
            // and the plain text of the value is returned.
            var fi = value.GetType().GetField(value.ToString());
            if (fi == null)
            {
                return value.ToString();
            }
            var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes.Length > 0)
            {
                return attributes[0].Description;
            }

            return value.ToString();
        }
    }
}
