/*
 * Extends the WPF ProgressBar with appearance properties and two state flags computed from its
 * template. OnApplyTemplate looks up the PART_Indicator, PART_Track and PART_Value elements. On
 * Loaded, if all three were found, the control listens for size changes of the indicator, and it
 * stops listening on Unloaded. On each indicator resize, the value element is measured at its
 * natural size to set ValueFitsInProgressBar, and the indicator and track widths are compared to
 * set IsComplete. Without all three parts, neither flag is computed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DORTELIN.XControls
{
    [Description("The class XProgressBar represents an extended ProgressBar with additional properties like CornerRadius or ProgressBrush.")]
    [Category("DORTELIN XProgressBar Properties")]
    [TemplatePart(Name = "PART_Value", Type = typeof(FrameworkElement))]
    public class XProgressBar : ProgressBar
    {
        private const string PROPERTY_CATEGORY = "DORTELIN XProgressBar Properties";

        /// <summary>
        /// Holds any object and defaults to null; the class itself never reads it.
        /// </summary>
        public static readonly DependencyProperty UnitProperty = DependencyProperty.Register("Unit", typeof(object), typeof(XProgressBar), new FrameworkPropertyMetadata(null));
        [Description("Gets or sets the valueunit.")]
        [Category(PROPERTY_CATEGORY)]
        public object Unit
        {
            get { return GetValue(UnitProperty); }
            set { SetValue(UnitProperty, value); }
        }

        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(XProgressBar), new PropertyMetadata(new CornerRadius(0)));
        [Description("Gets or sets the CornerRadius.")]
        [Category(PROPERTY_CATEGORY)]
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        public static readonly DependencyProperty ProgressCornerRadiusProperty = DependencyProperty.Register("ProgressCornerRadius", typeof(CornerRadius), typeof(XProgressBar), new PropertyMetadata(new CornerRadius(0)));
        [Description("Gets or sets the HightligtCornerRadius.")]
        [Category(PROPERTY_CATEGORY)]
        public CornerRadius ProgressCornerRadius
        {
            get { return (CornerRadius)GetValue(ProgressCornerRadiusProperty); }
            set { SetValue(ProgressCornerRadiusProperty, value); }
        }

        public static readonly DependencyProperty ProgressBorderThicknessProperty = DependencyProperty.Register("ProgressBorderThickness", typeof(Thickness), typeof(XProgressBar), new PropertyMetadata(new Thickness(0)));
        [Description(" Gets or sets the ProgressBorderThickness.")]
        [Category(PROPERTY_CATEGORY)]
        public Thickness ProgressBorderThickness
        {
            get { return (Thickness)GetValue(ProgressBorderThicknessProperty); }
            set { SetValue(ProgressBorderThicknessProperty, value); }
        }

        public static readonly DependencyProperty ProgressBorderBrushProperty = DependencyProperty.Register("ProgressBorderBrush", typeof(Brush), typeof(XProgressBar));
        [Description("Gets or sets the ProgressBorderBrushProperty.")]
        [Category(PROPERTY_CATEGORY)]
        public Brush ProgressBorderBrush
        {
            get { return (Brush)GetValue(ProgressBorderBrushProperty); }
            set { SetValue(ProgressBorderBrushProperty, value); }
        }

        public static readonly DependencyProperty ProgressBackgroundProperty = DependencyProperty.Register("ProgressBackground", typeof(Brush), typeof(XProgressBar), new FrameworkPropertyMetadata(null));
        [Description("Gets or sets the progress background.")]
        [Category(PROPERTY_CATEGORY)]
        public Brush ProgressBackground
        {
            get { return (Brush)GetValue(ProgressBackgroundProperty); }
            set { SetValue(ProgressBackgroundProperty, value); }
        }

        public static readonly DependencyProperty TextDropShadowColorProperty = DependencyProperty.Register("TextDropShadowColor", typeof(Brush), typeof(XProgressBar));
        [Description("Gets or sets the color of the text drop shadow.")]
        [Category(PROPERTY_CATEGORY)]
        public Brush TextDropShadowColor
        {
            get { return (Brush)GetValue(TextDropShadowColorProperty); }
            set { SetValue(TextDropShadowColorProperty, value); }
        }

        /// <summary>
        /// The key is what allows writing this read-only property. The private setter below uses
        /// it, while ValueFitsInProgressBarProperty, taken from the key, can only be read or bound.
        /// </summary>
        public static DependencyPropertyKey ValueFitsInProgressBarPropertyKey = DependencyProperty.RegisterReadOnly("ValueFitsInProgressBar", typeof(bool), typeof(XProgressBar), new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty ValueFitsInProgressBarProperty = ValueFitsInProgressBarPropertyKey.DependencyProperty;
        [Description("Gets or sets the value fits in progressbar indicator.")]
        [Category(PROPERTY_CATEGORY)]
        public bool ValueFitsInProgressBar
        {
            get { return (bool)GetValue(ValueFitsInProgressBarProperty); }
            private set { SetValue(ValueFitsInProgressBarPropertyKey, value); }
        }

        /// <summary>
        /// An ordinary writable property, but the indicator size handler overwrites it on every
        /// resize, so a value set from outside holds only until the next resize.
        /// </summary>
        public static readonly DependencyProperty IsCompleteProperty = DependencyProperty.Register("IsComplete", typeof(bool), typeof(XProgressBar), new FrameworkPropertyMetadata(false));
        [Description("Gets or sets the iscomplete state.")]
        [Category(PROPERTY_CATEGORY)]
        public bool IsComplete
        {
            get { return (bool)GetValue(IsCompleteProperty); }
            set { SetValue(IsCompleteProperty, value); }
        }

        public XProgressBar()
        {
            Loaded += XProgressBarLoaded;
            Unloaded += XProgressBarUnloaded;
        }

        /// <summary>
        /// The parts are looked up each time a template is applied; a part that is missing or is
        /// not a FrameworkElement leaves its property null.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            PartIndicator = GetTemplateChild("PART_Indicator") as FrameworkElement;
            PartTrack = GetTemplateChild("PART_Track") as FrameworkElement;
            PartValue = GetTemplateChild("PART_Value") as FrameworkElement;
        }

        protected FrameworkElement PartValue { get; private set; }

        protected FrameworkElement PartIndicator { get; private set; }

        protected FrameworkElement PartTrack { get; private set; }

        /// <summary>
        /// Relies on OnApplyTemplate having run before Loaded, so that the parts are set. If any
        /// part is missing the handler is never attached, which lets PartTrackSizeChanged skip null
        /// checks.
        /// </summary>
        private void XProgressBarLoaded(object sender, RoutedEventArgs e)
        {
            if(PartTrack != null && PartIndicator != null && PartValue != null)
            {
                PartIndicator.SizeChanged += PartTrackSizeChanged;
            }
        }

        private void XProgressBarUnloaded(object sender, RoutedEventArgs e)
        {
            // Removing the handler pairs with the subscription in Loaded, so a control that is
            // unloaded and loaded again ends with one subscription, not two.
            if (PartIndicator != null)
            {
                PartIndicator.SizeChanged -= PartTrackSizeChanged;
            }
        }

        private void PartTrackSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Measuring with infinite space gives the value element's natural width, regardless of
            // how much room the template gives it.
            PartValue.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            // The comparison is strictly less than: a 40-wide value inside a 120-wide indicator
            // fits (true), while a 40-wide value in a 40-wide indicator does not.
            ValueFitsInProgressBar = PartValue.DesiredSize.Width < PartIndicator.ActualWidth;

            // Example: with a 200-wide track, an indicator at 200 gives true and one at 199.5
            // gives false.
            IsComplete = PartIndicator.ActualWidth >= PartTrack.ActualWidth;
        }
    }
}
