/*
 * Extends the WPF ComboBox with extra dependency properties for corner radii, a highlight border,
 * a text shadow, a focus brush, styles, icons and extra content, and makes every item container an
 * XComboBoxItem. The constructor creates a single ElementPositioner. It is asked to adjust element
 * positions when the control loads and again whenever the item container generator finishes
 * generating containers, and it is told to clean its resources on unload. SelectedItemTemplate
 * falls back to SelectionBoxItemTemplate. The fallback runs on load (while internalIsLoaded is
 * false) and from the property's own change callback, so a null value is replaced whenever a
 * fallback exists.
 */
using DORTELIN.XControls.ElementPositioner;
using Microsoft.Windows.Design.PropertyEditing;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DORTELIN.XControls
{
    /// <summary>
    /// The StyleTypedProperty attributes tell a designer which target type the ItemContainerStyle,
    /// ScrollViewerStyle and ComboBoxToggleButtonStyle styles expect. Description and Category
    /// group the control's properties in a designer's property grid.
    /// </summary>
    [Description("The class XComboBox represents an extended ComboBox with additional properties like CornerRadius and SelectedItemTemplate.")]
    [Category("DORTELIN XComboBox Properties")]
    [StyleTypedProperty(Property="ItemContainerStyle", StyleTargetType=typeof(XComboBoxItem))]
    [StyleTypedProperty(Property="ScrollViewerStyle", StyleTargetType=typeof(ScrollViewer))]
    [StyleTypedProperty(Property="ComboBoxToggleButtonStyle", StyleTargetType=typeof(ToggleButton))]
    public class XComboBox : ComboBox
    {
        /// <summary>
        /// Checked on Loaded before the SelectedItemTemplate fallback runs. It starts false and
        /// nothing in this class sets it, so the fallback runs on each Loaded.
        /// </summary>
        private bool internalIsLoaded = false;
        /// <summary>
        /// Shared by every Category attribute below, so the properties appear under one heading in
        /// a designer; it matches the class-level Category text.
        /// </summary>
        private const string PROPERTY_CATEGORY = "DORTELIN XComboBox Properties";

        /// <summary>
        /// Defaults to a zero radius on all four corners. Like the other appearance properties
        /// here, nothing in the class reads it, so any effect comes from a style or template that
        /// binds to it.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(XComboBox), new PropertyMetadata(new CornerRadius(0)));
        [Description("Gets or sets the CornerRadius.")]
        [Category(PROPERTY_CATEGORY)]
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        public static readonly DependencyProperty HighlightCornerRadiusProperty = DependencyProperty.Register("HighlightCornerRadius", typeof(CornerRadius), typeof(XComboBox), new PropertyMetadata(new CornerRadius(0)));
        [Description("Gets or sets the HightligtCornerRadius.")]
        [Category(PROPERTY_CATEGORY)]
        public CornerRadius HighlightCornerRadius
        {
            get { return (CornerRadius)GetValue(HighlightCornerRadiusProperty); }
            set { SetValue(HighlightCornerRadiusProperty, value); }
        }

        public static readonly DependencyProperty HighlightBorderThicknessProperty = DependencyProperty.Register("HighlightBorderThickness", typeof(Thickness), typeof(XComboBox), new PropertyMetadata(new Thickness(0)));
        [Description(" Gets or sets the HighlightBorderThickness.")]
        [Category(PROPERTY_CATEGORY)]
        public Thickness HighlightBorderThickness
        {
            get { return (Thickness)GetValue(HighlightBorderThicknessProperty); }
            set { SetValue(HighlightBorderThicknessProperty, value); }
        }

        /// <summary>
        /// Registered without metadata, so its default is null; the same holds for
        /// TextDropShadowColor and FocusColor.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderBrushProperty = DependencyProperty.Register("HighlightBorderBrush", typeof(Brush), typeof(XComboBox));
        [Description("Gets or sets the HighlightBorderBrushProperty.")]
        [Category(PROPERTY_CATEGORY)]
        public Brush HighlightBorderBrush
        {
            get { return (Brush)GetValue(HighlightBorderBrushProperty); }
            set { SetValue(HighlightBorderBrushProperty, value); }
        }

        public static readonly DependencyProperty TextDropShadowColorProperty = DependencyProperty.Register("TextDropShadowColor", typeof(Brush), typeof(XComboBox));
        [Description("Gets or sets the color of the text drop shadow.")]
        [Category(PROPERTY_CATEGORY)]
        public Brush TextDropShadowColor
        {
            get { return (Brush)GetValue(TextDropShadowColorProperty); }
            set { SetValue(TextDropShadowColorProperty, value); }
        }

        public static readonly DependencyProperty FocusColorProperty = DependencyProperty.Register("FocusColor", typeof(Brush), typeof(XComboBox));
        [Description("Gets or sets the color of the focus border.")]
        [Category(PROPERTY_CATEGORY)]
        public Brush FocusColor
        {
            get { return (Brush)GetValue(FocusColorProperty); }
            set { SetValue(FocusColorProperty, value); }
        }

        public static readonly DependencyProperty SubContentProperty = DependencyProperty.Register("SubContent", typeof(object), typeof(XComboBox), new FrameworkPropertyMetadata(null));
        [Description("Gets or sets a sub content.")]
        [Category(PROPERTY_CATEGORY)]
        [AlternateContentProperty()]
        public object SubContent
        {
            get { return GetValue(SubContentProperty); }
            set { SetValue(SubContentProperty, value); }
        }

        public static readonly DependencyProperty ScrollViewerStyleProperty = DependencyProperty.Register("ScrollViewerStyle", typeof(Style), typeof(XComboBox), new PropertyMetadata(null));
        [Description("Gets or sets a scroll viewer style.")]
        [Category(PROPERTY_CATEGORY)]
        public Style ScrollViewerStyle
        {
            get { return (Style)GetValue(ScrollViewerStyleProperty); }
            set { SetValue(ScrollViewerStyleProperty, value); }
        }

        public static readonly DependencyProperty ComboBoxToggleButtonStyleProperty = DependencyProperty.Register("ComboBoxToggleButtonStyle", typeof(Style), typeof(XComboBox), new FrameworkPropertyMetadata(null));
        [Description("Gets or sets a style for the toggle button.")]
        [Category(PROPERTY_CATEGORY)]
        public Style ComboBoxToggleButtonStyle
        {
            get { return (Style)GetValue(ComboBoxToggleButtonStyleProperty); }
            set { SetValue(ComboBoxToggleButtonStyleProperty, value); }
        }

        /// <summary>
        /// Registered and exposed as Brush.
        /// </summary>
        public static readonly DependencyProperty ComboBoxTextBoxBackgroundProperty = DependencyProperty.Register("ComboBoxTextBoxBackground", typeof(Brush), typeof(XComboBox), new FrameworkPropertyMetadata(null));
        [Description("Gets or sets the background brush of the text box.")]
        [Category(PROPERTY_CATEGORY)]
        public Brush ComboBoxTextBoxBackground
        {
            get { return (Brush)GetValue(ComboBoxTextBoxBackgroundProperty); }
            set { SetValue(ComboBoxTextBoxBackgroundProperty, value); }
        }

        /// <summary>
        /// The only property with a change callback: any change runs UpdateSelectedItemTemplate,
        /// which may write the property again.
        /// </summary>
        public static readonly DependencyProperty SelectedItemTemplateProperty = DependencyProperty.Register("SelectedItemTemplate", typeof(DataTemplate), typeof(XComboBox), new PropertyMetadata(null, OnSelectedItemTemplateChanged));
        [Description("Gets or sets the a different data template for a selected item.")]
        [Category(PROPERTY_CATEGORY)]
        public DataTemplate SelectedItemTemplate
        {
            get { return (DataTemplate)GetValue(SelectedItemTemplateProperty); }
            set { SetValue(SelectedItemTemplateProperty, value); }
        }

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(object), typeof(XComboBox), new FrameworkPropertyMetadata(null));
        [Description("Gets or sets the icon.")]
        [Category(PROPERTY_CATEGORY)]
        public object Icon
        {
            get { return GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public static readonly DependencyProperty IconCheckedProperty = DependencyProperty.Register("IconChecked", typeof(object), typeof(XComboBox), new FrameworkPropertyMetadata(null));
        [Description("Gets or sets the checked icon.")]
        [Category(PROPERTY_CATEGORY)]
        public object IconChecked
        {
            get { return GetValue(IconCheckedProperty); }
            set { SetValue(IconCheckedProperty, value); }
        }

        public static readonly DependencyProperty OverflowContentProperty = DependencyProperty.Register("OverflowContent", typeof(object), typeof(XComboBox), new FrameworkPropertyMetadata(null));
        [Description("Gets or sets the overflow content.")]
        [Category(PROPERTY_CATEGORY)]
        public object OverflowContent
        {
            get { return GetValue(OverflowContentProperty); }
            set { SetValue(OverflowContentProperty, value); }
        }

        /// <summary>
        /// One instance per control, reused for every adjust and cleanup call across repeated load
        /// and unload cycles.
        /// </summary>
        private ElementPositioner.ElementPositioner elementPositioner;

        /// <summary>
        /// Handlers are attached once here rather than in Loaded, so a control that is unloaded and
        /// loaded again still has exactly one subscription of each.
        /// </summary>
        public XComboBox()
        {
            elementPositioner = new ElementPositioner.ElementPositioner();
            Loaded += XComboBoxLoaded;
            Unloaded += XComboBoxUnloaded;
            ItemContainerGenerator.StatusChanged += ItemContainerGeneratorStatusChanged;
        }

        private void XComboBoxLoaded(object sender, RoutedEventArgs e)
        {
            // Runs on every Loaded, pairing with CleanResources on Unloaded, so positions are
            // adjusted again each time the control re-enters a tree.
            elementPositioner.AdjustElementPositions(this);

            if (!internalIsLoaded)
            {
                UpdateSelectedItemTemplate();
            }
        }

        private void XComboBoxUnloaded(object sender, RoutedEventArgs e)
        {
            elementPositioner.CleanResources();
        }

        private void ItemContainerGeneratorStatusChanged(object sender, EventArgs e)
        {
            // Other generator statuses are ignored, so the positioner is called only once item
            // containers exist.
            if (ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
            {
                elementPositioner.AdjustElementPositions(this);
            }
        }

        /// <summary>
        /// An XComboBoxItem placed directly in Items is used as its own container. Any other item,
        /// including a plain ComboBoxItem, is wrapped by GetContainerForItemOverride.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is XComboBoxItem;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new XComboBoxItem();
        }

        /// <summary>
        /// The property is registered on XComboBox, so the source is an XComboBox. Example: setting
        /// the property to null while SelectionBoxItemTemplate is T calls
        /// UpdateSelectedItemTemplate, which writes T. That change calls back once more and writes
        /// T over T. WPF raises no callback for an unchanged value, so the recursion stops.
        /// </summary>
        protected static void OnSelectedItemTemplateChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            (source as XComboBox).UpdateSelectedItemTemplate();
        }

        /// <summary>
        /// Keeps a non-null SelectedItemTemplate as it is; otherwise copies
        /// SelectionBoxItemTemplate, the template the base ComboBox uses for its selection box. If
        /// both are null, null is written back and nothing changes.
        /// </summary>
        protected void UpdateSelectedItemTemplate()
        {
            SelectedItemTemplate = SelectedItemTemplate ?? SelectionBoxItemTemplate;
        }
    }
}
