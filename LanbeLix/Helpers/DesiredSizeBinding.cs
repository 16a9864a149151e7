/*
 * Attached properties that publish a FrameworkElement's desired size as bindable DesiredWidth and
 * DesiredHeight values. Turning MonitorDesiredSize on registers the element once it is loaded: it
 * measures with maximal space, copies DesiredSize, and refreshes on every SizeChanged. Unloading
 * the element, or turning the flag off, unregisters it and sets both values to NaN.
 */
using System;
using System.Windows;

namespace LanbeLix.Helpers
{
    public class DesiredSizeBinding
    {
        /// <summary>
        /// Only FrameworkElements are accepted; the changed callback throws for any other object.
        /// </summary>
        public static readonly DependencyProperty MonitorDesiredSizeProperty =
            DependencyProperty.RegisterAttached("MonitorDesiredSize", typeof(bool), typeof(DesiredSizeBinding), new PropertyMetadata(false, MonitorDesiredSizePropertyChangedCallback));
        public static void SetMonitorDesiredSize(DependencyObject element, bool value)
        {
            element.SetValue(MonitorDesiredSizeProperty, value);
        }
        public static bool GetMonitorDesiredSize(DependencyObject element)
        {
            return (bool)element.GetValue(MonitorDesiredSizeProperty);
        }

        /// <summary>
        /// DesiredWidth and DesiredHeight are 0 until the element registers and NaN after it
        /// unregisters.
        /// </summary>
        public static readonly DependencyProperty DesiredWidthProperty =
            DependencyProperty.RegisterAttached("DesiredWidth", typeof(double), typeof(DesiredSizeBinding), new PropertyMetadata(0.0));
        public static void SetDesiredWidth(DependencyObject element, double value)
        {
            element.SetValue(DesiredWidthProperty, value);
        }
        public static double GetDesiredWidth(DependencyObject element)
        {
            return (double)element.GetValue(DesiredWidthProperty);
        }

        public static readonly DependencyProperty DesiredHeightProperty =
            DependencyProperty.RegisterAttached("DesiredHeight", typeof(double), typeof(DesiredSizeBinding), new PropertyMetadata(0.0));
        public static void SetDesiredHeight(DependencyObject element, double value)
        {
            element.SetValue(DesiredHeightProperty, value);
        }
        public static double GetDesiredHeight(DependencyObject element)
        {
            return (double)element.GetValue(DesiredHeightProperty);
        }

        private static void MonitorDesiredSizePropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            FrameworkElement frameworkElement = dependencyObject as FrameworkElement;

            if (frameworkElement == null)
            {
                throw new InvalidOperationException("Cannot put attached property 'MonitorDesiredSize' on a non-FrameworkElement object");
            }

            bool newValue = (bool)dependencyPropertyChangedEventArgs.NewValue;

            if (newValue)
            {
                if (!frameworkElement.IsLoaded)
                {
                    frameworkElement.Loaded += FrameworkElementOnLoaded;
                }
                else
                {
                    RegisterFrameworkElement(frameworkElement);
                }
            }
            else
            {
                // Turning the flag off is valid at any time. Removing handlers that were never
                // added does nothing, and both sizes become NaN.
                UnRegisterFrameworkElement(frameworkElement);
            }
        }
        private static void RegisterFrameworkElement(FrameworkElement frameworkElement)
        {
            frameworkElement.SizeChanged += FrameworkElementOnSizeChanged;
            frameworkElement.Unloaded += FrameworkElementOnUnloaded;

            // Measuring with maximal space gives the size the element wants without the limits its
            // parent would set, and makes the first read below find a valid measure. Later
            // SizeChanged updates do not measure again, so they read whatever DesiredSize the
            // normal layout pass produced.
            frameworkElement.Measure(new Size(double.MaxValue, double.MaxValue));

            UpdateDesiredSizeValues(frameworkElement);
        }

        private static void UnRegisterFrameworkElement(FrameworkElement frameworkElement)
        {
            // Also drops a pending Loaded wait; FrameworkElementOnUnloaded arms it again while
            // MonitorDesiredSize stays true, so a reloaded element registers anew.
            frameworkElement.Loaded -= FrameworkElementOnLoaded;
            frameworkElement.Unloaded -= FrameworkElementOnUnloaded;
            frameworkElement.SizeChanged -= FrameworkElementOnSizeChanged;

            SetDesiredHeight(frameworkElement, double.NaN);
            SetDesiredWidth(frameworkElement, double.NaN);
        }

        private static void FrameworkElementOnSizeChanged(object sender, SizeChangedEventArgs sizeChangedEventArgs)
        {
            UpdateDesiredSizeValues((FrameworkElement)sender);
        }

        private static void UpdateDesiredSizeValues(FrameworkElement frameworkElement)
        {
            // When the measure is not valid, both values become negative infinity, taken from
            // Size.Empty, instead of keeping a stale size.
            Size returnSize = Size.Empty;
            if (frameworkElement.IsMeasureValid)
            {
                returnSize = frameworkElement.DesiredSize;    
            }
            
            SetDesiredWidth(frameworkElement, returnSize.Width);
            SetDesiredHeight(frameworkElement, returnSize.Height);
        }

        private static void FrameworkElementOnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            FrameworkElement frameworkElement = (FrameworkElement)sender;
            // The handler unsubscribes itself, so one Loaded event registers the element only
            // once.
            frameworkElement.Loaded -= FrameworkElementOnLoaded;

            RegisterFrameworkElement(frameworkElement);
        }

        private static void FrameworkElementOnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            FrameworkElement frameworkElement = (FrameworkElement)sender;
            // Unregistering sets both values to NaN, so bindings see NaN while the element is out
            // of the tree.
            UnRegisterFrameworkElement(frameworkElement);
            if (GetMonitorDesiredSize(frameworkElement))
            {
                frameworkElement.Loaded += FrameworkElementOnLoaded;
            }
        }
    }
}
