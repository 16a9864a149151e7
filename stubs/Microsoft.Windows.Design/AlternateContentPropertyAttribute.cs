// Stand-in for the designer's Microsoft.Windows.Design (not served here): the design-time
// PropertyEditing attribute the controls carry. It only marks a property for a designer; nothing reads it at run time.
using System;

namespace Microsoft.Windows.Design.PropertyEditing
{
    /// <summary>Marks a property as an extra content area the designer may edit beside Content.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class AlternateContentPropertyAttribute : Attribute
    {
    }
}
