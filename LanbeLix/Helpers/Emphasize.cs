/*
 * Declares the attached boolean HasEmphasis, false by default, which any dependency object can
 * carry, with the static Get and Set accessors that XAML uses to read and write it.
 */
using System.Windows;

namespace LanbeLix.Helpers
{
    public class Emphasize
    {
        public static readonly DependencyProperty HasEmphasisProperty = DependencyProperty.RegisterAttached(
            "HasEmphasis", typeof(bool), typeof(Emphasize),
            new PropertyMetadata(false));

        public static bool GetHasEmphasis(DependencyObject obj)
        {
            return (bool)obj.GetValue(HasEmphasisProperty);
        }
        public static void SetHasEmphasis(DependencyObject obj, bool value)
        {
            obj.SetValue(HasEmphasisProperty, value);
        }
    }
}
