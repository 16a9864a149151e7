/*
 * Reads one value from a type's attribute of a given kind, including inherited attributes, through
 * a selector the caller supplies.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace PririVik.Renletia.Helper
{
  public static class AttributeExtensions
  {
    /// <summary>
    /// Retrieves an attribute of the specified type.
    /// </summary>
    public static TValue GetAttributeValue<TAttribute, TValue>(this Type type, Func<TAttribute, TValue> valueSelector)
      where TAttribute : Attribute
    {
      var attributes = type.GetCustomAttributes(typeof (TAttribute), true);
      // Finding more than one attribute only raises a trace failure, and the first one is still
      // used.
      if (attributes.Length > 1)
        Trace.Fail("Two or more attributes were found");
      // With no attribute the result is default(TValue), for example null or 0.
      var att = attributes.FirstOrDefault() as TAttribute;
      if (att != null)
        return valueSelector(att);
      return default(TValue);
    }
  }
}
