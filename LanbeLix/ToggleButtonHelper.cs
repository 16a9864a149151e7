/*
 * Defines an attached nullable-bool IsChecked that pushes its value one way into the element it is
 * set on. A ToggleButton gets the value unchanged, a MenuItem gets it with null treated as false,
 * and other elements ignore it. Changes made on the control itself do not flow back into the
 * attached value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LanbeLix
{
    public class ToggleButtonHelper
    {
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.RegisterAttached("IsChecked", typeof (bool?), typeof (ToggleButtonHelper),
                new PropertyMetadata(OnChanged));

        public static bool? GetIsChecked(DependencyObject obj)
        {
            return (bool?) obj.GetValue(IsCheckedProperty);
        }

        public static void SetIsChecked(DependencyObject obj, bool? value)
        {
            obj.SetValue(IsCheckedProperty, value);
        }

        private static void OnChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            var button = o as ToggleButton;

            if (button != null)
            {
                button.IsChecked = (bool?) args.NewValue; //set the buttons property
                return;
            }

            var menu = o as MenuItem;

            if (menu != null)
            {
                menu.IsChecked = ((bool?) args.NewValue).GetValueOrDefault();
            }
        }
    }
}
