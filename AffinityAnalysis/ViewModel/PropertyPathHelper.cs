/*
 * Reads the value at a WPF binding property path on any object by binding it once to a private
 * dependency object and reading the result back; the second method also turns a NaN double into an
 * empty string.
 */
using System.Windows;
using System.Windows.Data;
namespace AffinityAnalysis.ViewModel
{
    public static class PropertyPathHelper
    {
        public static object GetValue(object obj, string propertyPath)
        {
            Binding binding = new Binding(propertyPath);
            // OneTime with an explicit Source resolves the path once, when the binding is
            // attached, without tracking later changes.
            binding.Mode = BindingMode.OneTime; binding.Source = obj;
            PropertyPathHelper.Dummy dummy = new PropertyPathHelper.Dummy();
            BindingOperations.SetBinding((DependencyObject)dummy, PropertyPathHelper.Dummy.ValueProperty, (BindingBase)binding);
            return dummy.GetValue(PropertyPathHelper.Dummy.ValueProperty);
        }
        public static object GetValueWithoutNaN(object obj, string propertyPath)
        {
            object value = PropertyPathHelper.GetValue(obj, propertyPath);
            // Only a boxed double NaN is replaced, so 0.0/0.0 gives "" while 0.0 is returned as
            // is.
            if (value is double && double.IsNaN((double)value))
                return (object)"";
            return value;
        }
        private class Dummy : DependencyObject
        {
            /// <summary>
            /// Typed as object so the property can hold a path result of any type.
            /// </summary>
            public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(PropertyPathHelper.Dummy), (PropertyMetadata)new UIPropertyMetadata((PropertyChangedCallback)null));
        }
    }
}
