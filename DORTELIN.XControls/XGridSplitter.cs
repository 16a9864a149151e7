/*
 * Extends GridSplitter with properties meant for its template: a corner radius, a highlight corner
 * radius, a highlight border thickness and brush, an Orientation defaulting to Vertical, and a
 * read-only IsPressed flag. IsPressed is set when the left mouse button goes down on the splitter
 * and cleared when it comes up, so a template can trigger on it. The remaining properties are only
 * stored; nothing in this class reads them, so they take effect only through styles or templates
 * that bind to them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DORTELIN.XControls
{
    public class XGridSplitter : GridSplitter
    {
        /// <summary>
        /// Shared by the Category attributes so all added properties appear under one heading in a
        /// designer's property grid.
        /// </summary>
        private const string PROPERTY_CATEGORY = "DORTELIN XGridSplitter Properties";

        /// <summary>
        ///     Defines the CornerRadius Property.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius", typeof (CornerRadius), typeof (XGridSplitter),
                                        new PropertyMetadata(new CornerRadius(0)));

        /// <summary>
        /// Defaults to a zero radius, meaning square corners, until a style or user sets it.
        /// </summary>
        public static readonly DependencyProperty HighlightCornerRadiusProperty =
            DependencyProperty.Register("HighlightCornerRadius", typeof (CornerRadius), typeof (XGridSplitter),
                                        new PropertyMetadata(new CornerRadius(0)));

        public static readonly DependencyProperty HighlightBorderThicknessProperty =
            DependencyProperty.Register("HighlightBorderThickness", typeof (Thickness), typeof (XGridSplitter),
                                        new PropertyMetadata(new Thickness(0)));

        /// <summary>
        /// Defaults to null, so a template bound to it gets no brush until one is assigned.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderBrushProperty =
            DependencyProperty.Register("HighlightBorderBrush",
                                        typeof (Brush),
                                        typeof (XGridSplitter), new PropertyMetadata(null));

        /// <summary>
        ///     Defines the Orientation Property.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof (Orientation), typeof (XGridSplitter),
                                        new FrameworkPropertyMetadata(Orientation.Vertical));

        /// <summary>
        ///     Defines the IsPressed Property key.
        /// </summary>
        public static DependencyPropertyKey IsPressedPropertyKey =
            DependencyProperty.RegisterReadOnly("IsPressed", typeof (bool), typeof (XGridSplitter),
                                                new FrameworkPropertyMetadata(false));

        /// <summary>
        ///     Defines the IsPressed Property.
        /// </summary>
        public static readonly DependencyProperty IsPressedProperty = IsPressedPropertyKey.DependencyProperty;

        #region Methodes

        /// <summary>
        /// The base handler runs first, so GridSplitter's own drag handling starts before IsPressed
        /// turns true and template triggers react.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            IsPressed = true;
        }

        /// <summary>
        /// The flag is cleared only when this element receives the button-up; until then it stays
        /// true.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            IsPressed = false;
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets or sets the CornerRadius.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the CornerRadius.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius) GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the HightligtCornerRadius.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the HightligtCornerRadius.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public CornerRadius HighlightCornerRadius
        {
            get { return (CornerRadius) GetValue(HighlightCornerRadiusProperty); }
            set { SetValue(HighlightCornerRadiusProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the HighlightBorderThickness.
        /// </summary>
        [System.ComponentModel.Description(" Gets or sets the HighlightBorderThickness.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public Thickness HighlightBorderThickness
        {
            get { return (Thickness) GetValue(HighlightBorderThicknessProperty); }
            set { SetValue(HighlightBorderThicknessProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the HighlightBorderBrushProperty.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the HighlightBorderBrushProperty.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public Brush HighlightBorderBrush
        {
            get { return (Brush) GetValue(HighlightBorderBrushProperty); }
            set { SetValue(HighlightBorderBrushProperty, value); }
        }

        /// <summary>
        ///     Orientation.
        /// </summary>
        [System.ComponentModel.Description(" Orientation.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public Orientation Orientation
        {
            // This value does not change the direction in which the splitter resizes, which the
            // GridSplitter base class controls; it is only exposed for binding.
            get { return (Orientation) GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the is pressed state.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the is pressed state.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public bool IsPressed
        {
            get { return (bool) GetValue(IsPressedProperty); }
            // Writes through IsPressedPropertyKey because calling SetValue with the read-only
            // IsPressedProperty itself throws.
            private set { SetValue(IsPressedPropertyKey, value); }
        }

        #endregion
    }
}
