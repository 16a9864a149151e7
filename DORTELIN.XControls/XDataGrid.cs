/*
 * Adds appearance dependency properties to the WPF DataGrid: outer and highlight corner radii,
 * highlight border thickness and brush, a focus brush, and a scroll viewer style. The class has no
 * behavior of its own and only stores these values, so a style or template must bind to them for
 * them to have any visible effect.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DORTELIN.XControls
{
    /// <summary>
    /// Unlike the other extended controls, the class carries no Description or Category attribute,
    /// though each of its properties does.
    /// </summary>
    public class XDataGrid : DataGrid
    {
        /// <summary>
        /// Used by each property's Category attribute, so the properties group together in a
        /// designer's property grid.
        /// </summary>
        private const string PROPERTY_CATEGORY = "DORTELIN XDataGrid Properties";

        /// <summary>
        /// Defaults to a radius of 0 on all corners; the HighlightCornerRadius and
        /// HighlightBorderThickness defaults are zero too.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(XDataGrid), new PropertyMetadata(new CornerRadius(0)));
        [Description("Gets or sets the CornerRadius.")]
        [Category(PROPERTY_CATEGORY)]
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        public static readonly DependencyProperty HighlightCornerRadiusProperty = DependencyProperty.Register("HighlightCornerRadius", typeof(CornerRadius), typeof(XDataGrid), new PropertyMetadata(new CornerRadius(0)));
        [Description("Gets or sets the HightligtCornerRadius.")]
        [Category(PROPERTY_CATEGORY)]
        public CornerRadius HighlightCornerRadius
        {
            get { return (CornerRadius)GetValue(HighlightCornerRadiusProperty); }
            set { SetValue(HighlightCornerRadiusProperty, value); }
        }

        public static readonly DependencyProperty HighlightBorderThicknessProperty = DependencyProperty.Register("HighlightBorderThickness", typeof(Thickness), typeof(XDataGrid), new PropertyMetadata(new Thickness(0)));
        [Description(" Gets or sets the HighlightBorderThickness.")]
        [Category(PROPERTY_CATEGORY)]
        public Thickness HighlightBorderThickness
        {
            get { return (Thickness)GetValue(HighlightBorderThicknessProperty); }
            set { SetValue(HighlightBorderThicknessProperty, value); }
        }

        /// <summary>
        /// Registered without metadata, so the default is null, as it is for FocusColor.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderBrushProperty = DependencyProperty.Register("HighlightBorderBrush", typeof(Brush), typeof(XDataGrid));
        [Description("Gets or sets the HighlightBorderBrushProperty.")]
        [Category(PROPERTY_CATEGORY)]
        public Brush HighlightBorderBrush
        {
            get { return (Brush)GetValue(HighlightBorderBrushProperty); }
            set { SetValue(HighlightBorderBrushProperty, value); }
        }

        public static readonly DependencyProperty FocusColorProperty = DependencyProperty.Register("FocusColor", typeof(Brush), typeof(XDataGrid));
        [Description("Gets or sets the color of the focus border.")]
        [Category(PROPERTY_CATEGORY)]
        public Brush FocusColor
        {
            get { return (Brush)GetValue(FocusColorProperty); }
            set { SetValue(FocusColorProperty, value); }
        }

        /// <summary>
        /// FrameworkPropertyMetadata with a null default and no options set, so it behaves like the
        /// plain PropertyMetadata used above.
        /// </summary>
        public static readonly DependencyProperty ScrollViewerStyleProperty = DependencyProperty.Register("ScrollViewerStyle", typeof(Style), typeof(XDataGrid), new FrameworkPropertyMetadata(null));
        [Description("Gets or sets the scroll viewer style.")]
        [Category(PROPERTY_CATEGORY)]
        public Style ScrollViewerStyle
        {
            get { return (Style)GetValue(ScrollViewerStyleProperty); }
            set { SetValue(ScrollViewerStyleProperty, value); }
        }
    }
}
