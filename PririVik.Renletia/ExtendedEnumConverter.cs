/*
 * Converts a string to an enum value by exact, case-sensitive match on the member names, and sends
 * any unmatched string to the base converter as "unknown". Any input that is not a string goes to
 * the base converter unchanged.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Globalization;

namespace PririVik.Renletia
{
  /// <summary>
  /// Used to translate an Enum with attached strings to a to a display string. 
  /// </summary>
  public class ExtendedEnumConverter : EnumConverter
  {
    public ExtendedEnumConverter(Type type) : base(type) { }

    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object obj)
    {
      if (obj is string)
      {
        var bindings = 
          Enum.GetValues(EnumType).OfType<object>()
          .Zip(Enum.GetNames(EnumType), (value, name) => new { value, name});
        var match = bindings.FirstOrDefault(item => item.name == obj as string);
        // The base parse of "unknown" succeeds only if the enum defines a member with that name.
        if (match == null)
          return base.ConvertFrom(context, culture, "unknown");
        return match.value;
      }
      return base.ConvertFrom(context, culture, obj);
    }
  }
}
