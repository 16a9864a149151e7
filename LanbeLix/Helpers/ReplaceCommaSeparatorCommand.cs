/*
 * Puts the invariant-culture decimal separator, a period, into the first TextBox found at or below
 * the command parameter, replacing any selected text and leaving the caret just after it.
 * GestureKey and SecondGestureKey are fixed to the comma key and the keypad decimal key.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LanbeLix.Helpers
{
    public sealed class ReplaceCommaSeparatorCommand : ICommand
    {
        public Key GestureKey
        {
            get { return Key.OemComma; }
        }

        public Key SecondGestureKey
        {
            get { return Key.Decimal; }
        }

        /// <summary>
        /// The empty accessors mean subscribers are never notified; CanExecute depends only on the
        /// parameter's type, which does not change.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public void Execute(object parameter)
        {
            var visual = parameter as UIElement;

            if (visual == null)
                return;

            var textBox = FindTextBox(visual);

            if (textBox == null)
                return;

            int selectionStart = textBox.SelectionStart;
            int selectionLength = textBox.SelectionLength;

            string separator = CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator;
            string text = textBox.Text;

            // Example: in "12" with "2" selected (start 1, length 1), the text becomes "1" and
            // then "1." with the caret at 2; with no selection and the caret at 1 it becomes
            // "1.2".
            if (selectionLength > 0)
                text = text.Remove(selectionStart, selectionLength);

            text = text.Insert(selectionStart, separator);

            // Replacing the whole Text loses the caret position, so it is set again just after the
            // inserted separator.
            textBox.Text = text;
            textBox.SelectionStart = selectionStart + separator.Length;
        }

        public bool CanExecute(object parameter)
        {
            return parameter is UIElement;
        }

        /// <summary>
        /// Depth-first search in visual-child order that returns the element itself if it is a
        /// TextBox, else the first TextBox among its descendants, or null if there is none.
        /// </summary>
        private TextBox FindTextBox(DependencyObject d)
        {
            var tb = d as TextBox;

            if (d != null && tb == null)
            {
                int children = VisualTreeHelper.GetChildrenCount(d);

                for (int i = 0; i < children; i++)
                {
                   tb = FindTextBox(VisualTreeHelper.GetChild(d, i));

                    if (tb != null)
                        break;
                }
            }

            return tb;
        }
    }
}
