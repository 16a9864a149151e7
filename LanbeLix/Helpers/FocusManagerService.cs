/*
 * Moves logical focus away from whatever element holds keyboard focus by handing it to that
 * element's parent within the parent's focus scope. Nothing happens when the focused element is
 * not a UIElement or has no parent.
 */
using System.Windows;
using System.Windows.Input;

namespace LanbeLix.Helpers
{
    public class FocusManagerService : IFocusManagerService
    {
        public void ReleaseFocusFromUIElement()
        {
            var element = Keyboard.FocusedElement as UIElement;
            if (element != null)
            {
                var parent = VisualTreeHelperExtension.GetParentObject(element);
                if (parent != null)
                {
                    // If the parent is not a UIElement, the cast yields null and the scope's
                    // focused element is set to null.
                    FocusManager.SetFocusedElement(FocusManager.GetFocusScope(parent), parent as UIElement);
                }
            }
        }
    }
}
