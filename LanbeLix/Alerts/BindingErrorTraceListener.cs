/*
 * Turns WPF binding trace messages into alerts and drops a fixed set of known messages. The base
 * listener hands each completed line to CreateAlertWithMessage. That method returns null for the
 * filtered patterns, so nothing is added, and otherwise delegates to CreateBindingErrorAlert.
 * CreateBindingErrorAlert picks a specialised alert by the error number at the start of the
 * message (40 or 4). Any other message falls back to a generic Error alert whose description is
 * the whole message.
 */
using System;
using System.Windows.Threading;

namespace LanbeLix.Alerts
{
    public class BindingErrorTraceListener : WPFAlertsTraceListener
    {
        public BindingErrorTraceListener(ErrorManager errorManager) : base(errorManager)
        {
        }

        /// <summary>
        /// Each filter below needs all of its substrings to be present at once; a null return tells
        /// the base listener to add no alert.
        /// </summary>
        protected override AlertElement CreateAlertWithMessage(string message)
        {

            //See stack overflow: http://stackoverflow.com/questions/1013361/suppress-wpf-data-binding-errors
            //Errors in designer mode should not be shown:
            if (message.Contains("'AlertElement'"))
            {
                return null;
            }

            //Disable known binding errors detected in SciChart (SciChart 3.1.4260.23945)
            if (message.Contains("MaxFrameRate") && message.Contains("HighSpeedRenderSurface"))
            {
                return null;
            }
            if (message.Contains("System.Windows.Data Error: 2 : Cannot find governing FrameworkElement or FrameworkContentElement")
                && message.Contains("target element is 'VisualBrush'")
                && message.Contains("target property is 'Visual'"))
            {
                return null;
            }
            // Only the FindAncestor lookup of the chart axis base type with an axis-title target
            // is dropped; other error-4 messages still reach CreateBindingErrorAlert.
            if (message.Contains("System.Windows.Data Error: 4 : Cannot find source for binding with reference 'RelativeSource FindAncestor, AncestorType='SciChart.Charting.Visuals.Axes.AxisBase', AncestorLevel='1''. BindingExpression:Path=")
                && message.Contains("target element is 'AxisTitle'"))
            {
                return null;
            }


            //Disable known binding errors detected in std elements
            if (message.Contains("System.Windows.Data Error: 2 : Cannot find governing FrameworkElement or FrameworkContentElement for target element. BindingExpression:Path=")
                && message.Contains("DataItem=null; target element is 'WindowChrome'"))
            {
                return null;
            }


            return CreateBindingErrorAlert(message);
        }

        /// <summary>
        /// Public and static, so an alert can be built from a binding error text without a
        /// listener. The prefixes do not overlap: 'System.Windows.Data Error: 40 : x' fails the
        /// second test, because that test needs ' :' right after the 4.
        /// </summary>
        public static AlertElement CreateBindingErrorAlert(string bindingErrorString)
        {
            if (bindingErrorString.StartsWith("System.Windows.Data Error: 40 :"))
            {
                return BindingErrorAlert.CreateAlertFromBindingErrorString(bindingErrorString);
            }
            if (bindingErrorString.StartsWith("System.Windows.Data Error: 4 :"))
            {
                return BindingSourceErrorAlert.CreateAlertFromBindingErrorString(bindingErrorString);
            }


            // Any other error number, for example a message starting 'System.Windows.Data Error: 2
            // :', ends here as a generic alert.
            return new AlertElement()
            {
                AlertType = AlertType.Error,
                Name = "Binding Error",
                Description = bindingErrorString
            };
        }
    }
}
