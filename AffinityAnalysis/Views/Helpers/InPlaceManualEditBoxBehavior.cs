/*
 * Attached properties that turn a bound TextBox into an in-place editor: setting IsEditing to true
 * hooks key and focus handlers, then focuses the box with all text selected. Enter or losing focus
 * pushes the typed text to the binding source, while Escape reloads the text from the source.
 * Every path ends by setting IsEditing back to false, which detaches the handlers again, so a
 * finished edit is not committed a second time by a later focus loss.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace AffinityAnalysis.Views.Helpers
{
    public class InPlaceManualEditBoxBehavior
    {
        public static readonly DependencyProperty InPlaceEditingRequestedProperty =
            DependencyProperty.RegisterAttached("InPlaceEditingRequested",
                                                typeof(bool),
                                                typeof(InPlaceManualEditBoxBehavior),
                                                new PropertyMetadata(false));

        /// <summary>
        /// Its change callback does all the work, and WPF runs it only when the value actually
        /// changes, so setting true twice does not attach the handlers twice.
        /// </summary>
        public static readonly DependencyProperty IsEditingProperty =
            DependencyProperty.RegisterAttached("IsEditing",
                                                typeof(bool),
                                                typeof(InPlaceManualEditBoxBehavior),
                                                new PropertyMetadata(OnIsEditingChanged));

        public static void SetInPlaceEditingRequested(DependencyObject element,
                                                      bool value)
        {
            element.SetValue(InPlaceEditingRequestedProperty, value);
        }

        public static bool GetInPlaceEditingRequested(DependencyObject element)
        {
            return (bool)element.GetValue(InPlaceEditingRequestedProperty);
        }

        public static bool GetIsEditing(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsEditingProperty);
        }

        public static void SetIsEditing(DependencyObject obj, bool value)
        {
            obj.SetValue(IsEditingProperty, value);
        }

        private static void FocusAndSelect(TextBox textBox)
        {
            // A box that is not visible cannot take keyboard focus, so nothing is done for it.
            if (!textBox.IsVisible)
            {
                return;
            }
            
            Keyboard.Focus(textBox);
            textBox.SelectAll();
        }

        private static void OnIsEditingChanged(DependencyObject obj,
                                               DependencyPropertyChangedEventArgs args)
        {
            var textBox = obj as TextBox;
            if (textBox == null)
            {
                // Only a TextBox can host this behavior; on any other element, changing IsEditing
                // throws.
                throw new ArgumentException("obj is not a TextBox");
            }

            if ((bool)args.NewValue)
            {
                textBox.LostFocus += TextBoxOnLostFocus;
                textBox.PreviewKeyDown += TextBoxOnPreviewKeyDown;
                // Focus is queued at Loaded priority instead of taken now, so pending layout work
                // runs first before FocusAndSelect checks visibility.
                textBox.Dispatcher.BeginInvoke(
                    (Action)(() =>
                    {
                        FocusAndSelect(textBox);
                    }), 
                    DispatcherPriority.Loaded);
            }
            else
            {
                textBox.LostFocus -= TextBoxOnLostFocus;
                textBox.PreviewKeyDown -= TextBoxOnPreviewKeyDown;
            }
        }

        private static void TextBoxOnPreviewKeyDown(object sender, KeyEventArgs keyEventArgs)
        {
            var textBox = sender as TextBox;
            if (textBox == null)
            {
                throw new ArgumentException("obj is not a TextBox");
            }

            switch (keyEventArgs.Key)
            {
                case Key.Return:
                    ConfirmEdit(textBox);
                    // Marking the key handled stops Enter and Escape from routing on to the
                    // TextBox itself.
                    keyEventArgs.Handled = true;
                    break;
                case Key.Escape:
                    CancelEdit(textBox);
                    keyEventArgs.Handled = true;
                    break;
            }
        }

        private static void ConfirmEdit(TextBox textBox)
        {
            // Copies the current text into the bound source; with no binding on Text nothing is
            // written, but editing still ends.
            UpdateBindingSource(textBox, TextBox.TextProperty);
            SetIsEditing(textBox, false);
        }

        private static void CancelEdit(TextBox textBox)
        {
            // Reloading Text from the source overwrites whatever was typed with the source value.
            UpdateBindingTarget(textBox, TextBox.TextProperty);
            SetIsEditing(textBox, false);
        }

        private static void TextBoxOnLostFocus(object sender, RoutedEventArgs routedEventArgs)
        {
            var textBox = sender as TextBox;
            if (!(sender is TextBox))
            {
                throw new ArgumentException("obj is not a TextBox");
            }

            // Clicking elsewhere keeps the edit; after Enter or Escape this handler is already
            // detached and does not run.
            ConfirmEdit(textBox);
        }

        /// <summary>
        /// Both helpers do nothing when the property has no binding.
        /// </summary>
        public static void UpdateBindingTarget(FrameworkElement element,
                                               DependencyProperty property)
        {
            BindingExpression expression = element.GetBindingExpression(property);
            if (expression != null)
            {
                expression.UpdateTarget();
            }
        }

        public static void UpdateBindingSource(FrameworkElement element,
                                               DependencyProperty property)
        {
            BindingExpression expression = element.GetBindingExpression(property);
            if (expression != null)
            {
                expression.UpdateSource();
            }
        }
    }
}
