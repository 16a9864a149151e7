/*
 * A templated ContentControl that renders one flyout item and carries its styling through
 * dependency properties. Each time a template is applied, it looks up four optional indicator
 * parts, which the placement algorithms read. Read-only state properties (indicator visibilities
 * and the open flags) can be written only by code with protected internal access, so templates and
 * triggers can observe them but not set them. A class-wide command binding sends
 * Flyout.CloseCommand to the item's assigned flyout.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Custom.Flyout
{
	/// <summary>The flyout item is used by flyout to render items and should be styled.</summary>
	[Description("Flyout item is used by flyout to render the flyout. Style the flyout item to change the visual appearance.")]
	[TemplatePart(Name = "PART_NorthIndicator", Type=typeof(FrameworkElement))]
	[TemplatePart(Name = "PART_SouthIndicator", Type=typeof(FrameworkElement))]
	[TemplatePart(Name = "PART_EastIndicator", Type=typeof(FrameworkElement))]
	[TemplatePart(Name = "PART_WestIndicator", Type=typeof(FrameworkElement))]
	public class FlyoutItem : ContentControl
	{
		/// <summary>
		/// These template parts are found in OnApplyTemplate. Each stays null when the template
		/// lacks it or it is not a FrameworkElement, and the placement algorithms check for null
		/// before computing an indicator offset.
		/// </summary>
		private FrameworkElement northIndicator;
		private FrameworkElement southIndicator;
		private FrameworkElement eastIndicator;
		private FrameworkElement westIndicator;
		/// <summary>
		/// The owning flyout, set through the Flyout property; the close command acts only while it
		/// is non-null.
		/// </summary>
		private Flyout flyout;
		/// <summary>
		/// Category under which designers group this control's properties.
		/// </summary>
		private const String PROPERTY_CATEGORY = "DORTELIN FlyoutItem Properties";

		#region Dependency Properties

		#region Icon

		/// <summary>
		/// Typed as Object, so any value is accepted; the default is null, as it is for Title.
		/// </summary>
		public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(Object), typeof(FlyoutItem), new FrameworkPropertyMetadata(null));

		#endregion

		#region Title

		public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(Object), typeof(FlyoutItem), new FrameworkPropertyMetadata(null));

		#endregion

		#region CornerRadius

		/// <summary>
		/// Defaults to a radius of 0, which gives square corners; HighlightCornerRadius has the
		/// same default.
		/// </summary>
		public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(FlyoutItem), new PropertyMetadata(new CornerRadius(0.0d)));

		#endregion

		#region HighlightCornerRadius

		public static readonly DependencyProperty HighlightCornerRadiusProperty = DependencyProperty.Register("HighlightCornerRadius", typeof(CornerRadius), typeof(FlyoutItem), new PropertyMetadata(new CornerRadius(0.0d)));

		#endregion

		#region HighlightBorderThicknessProperty

		public static readonly DependencyProperty HighlightBorderThicknessProperty = DependencyProperty.Register("HighlightBorderThickness", typeof(Thickness), typeof(FlyoutItem), new PropertyMetadata(new Thickness(0.0d)));

		#endregion

		#region HighlightBorderBrushProperty

		public static readonly DependencyProperty HighlightBorderBrushProperty = DependencyProperty.Register("HighlightBorderBrush", typeof(Brush), typeof(FlyoutItem), new PropertyMetadata(null));

		#endregion

		#region FocusColor

		public static readonly DependencyProperty FocusColorProperty = DependencyProperty.Register("FocusColor", typeof(Brush), typeof(FlyoutItem), new PropertyMetadata(null));

		#endregion

		#region NorthIndicatorVisibility

		/// <summary>
		/// A read-only dependency property: SetValue needs this key, while templates and triggers
		/// read the public identifier below. It defaults to Visible, so all four indicators show
		/// until code with protected internal access hides one.
		/// </summary>
		public static DependencyPropertyKey NorthIndicatorVisibilityPropertyKey = DependencyProperty.RegisterReadOnly("NorthIndicatorVisibility", typeof(Visibility), typeof(FlyoutItem), new FrameworkPropertyMetadata(Visibility.Visible));

		public static readonly DependencyProperty NorthIndicatorVisibilityProperty = NorthIndicatorVisibilityPropertyKey.DependencyProperty;

		#endregion

		#region SouthIndicatorVisibility

		public static DependencyPropertyKey SouthIndicatorVisibilityPropertyKey = DependencyProperty.RegisterReadOnly("SouthIndicatorVisibility", typeof(Visibility), typeof(FlyoutItem), new FrameworkPropertyMetadata(Visibility.Visible));

		public static readonly DependencyProperty SouthIndicatorVisibilityProperty = SouthIndicatorVisibilityPropertyKey.DependencyProperty;

		#endregion

		#region EastIndicatorVisibility

		public static DependencyPropertyKey EastIndicatorVisibilityPropertyKey = DependencyProperty.RegisterReadOnly("EastIndicatorVisibility", typeof(Visibility), typeof(FlyoutItem), new FrameworkPropertyMetadata(Visibility.Visible));

		public static readonly DependencyProperty EastIndicatorVisibilityProperty = EastIndicatorVisibilityPropertyKey.DependencyProperty;

		#endregion

		#region WestIndicatorVisibility

		public static DependencyPropertyKey WestIndicatorVisibilityPropertyKey = DependencyProperty.RegisterReadOnly("WestIndicatorVisibility", typeof(Visibility), typeof(FlyoutItem), new FrameworkPropertyMetadata(Visibility.Visible));

		public static readonly DependencyProperty WestIndicatorVisibilityProperty = WestIndicatorVisibilityPropertyKey.DependencyProperty;

		#endregion

		#region IsOpenForAnimation

		/// <summary>
		/// Defaults to false and changes only when code with protected internal access writes it
		/// through the key, so a style can test it, for example in a trigger, but not set it.
		/// </summary>
		public static DependencyPropertyKey IsOpenForAnimationPropertyKey = DependencyProperty.RegisterReadOnly("IsOpenForAnimation", typeof(Boolean), typeof(FlyoutItem), new FrameworkPropertyMetadata(false));

		public static readonly DependencyProperty IsOpenForAnimationProperty = IsOpenForAnimationPropertyKey.DependencyProperty;

		#endregion

		#region IsLoadedAferUnloadedAndIsOpen

		public static DependencyPropertyKey IsLoadedAferUnloadedAndIsOpenPropertyKey = DependencyProperty.RegisterReadOnly("IsLoadedAferUnloadedAndIsOpen", typeof(Boolean), typeof(FlyoutItem), new FrameworkPropertyMetadata(false));

		public static readonly DependencyProperty IsLoadedAferUnloadedAndIsOpenProperty = IsLoadedAferUnloadedAndIsOpenPropertyKey.DependencyProperty;

		#endregion

		#endregion

		#region Comands

		/// <summary>
		/// The binding is registered per class, so this runs for whichever FlyoutItem the routed
		/// command reaches. That item forwards the close to its own flyout and does nothing when
		/// none is assigned.
		/// </summary>
		private static void OnCloseCommand(Object sender, ExecutedRoutedEventArgs e)
		{
			FlyoutItem flyoutItem = sender as FlyoutItem;
			if (flyoutItem.flyout != null)
			{
				flyoutItem.flyout.CloseByFlyoutItem();
			}
		}

		#endregion

		#region CTor

		static FlyoutItem()
		{
			// bind the default style key to the class type
			DefaultStyleKeyProperty.OverrideMetadata(typeof(FlyoutItem), new FrameworkPropertyMetadata(typeof(FlyoutItem)));

			// this is bound to the class so that any flyout will call the callback. The flyout instance is used to see if
			// this flyout was the one it should close.
			CommandManager.RegisterClassCommandBinding(typeof(FlyoutItem), new CommandBinding(Flyout.CloseCommand, OnCloseCommand));
		}

		public FlyoutItem()
		{
		}

		/// <summary>
		/// Re-reads all four parts on every template application, so replacing the template
		/// refreshes the references or clears them to null.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			NorthIndicator = GetTemplateChild("PART_NorthIndicator") as FrameworkElement;
			SouthIndicator = GetTemplateChild("PART_SouthIndicator") as FrameworkElement;
			EastIndicator = GetTemplateChild("PART_EastIndicator") as FrameworkElement;
			WestIndicator = GetTemplateChild("PART_WestIndicator") as FrameworkElement;
		}

		/// <summary>
		/// Only OnApplyTemplate assigns the parts, through the private setters; code with protected
		/// internal access can read them.
		/// </summary>
		protected internal FrameworkElement NorthIndicator
		{
			get { return northIndicator; }
			private set { northIndicator = value; }
		}

		protected internal FrameworkElement SouthIndicator
		{
			get { return southIndicator; }
			private set { southIndicator = value; }
		}

		protected internal FrameworkElement EastIndicator
		{
			get { return eastIndicator; }
			private set { eastIndicator = value; }
		}

		protected internal FrameworkElement WestIndicator
		{
			get { return westIndicator; }
			private set { westIndicator = value; }
		}

		/// <summary>
		/// Null until code with protected internal access assigns it.
		/// </summary>
		protected internal Flyout Flyout
		{
			get { return flyout; }
			set { flyout = value; }
		}

		/// <summary>
		/// Gives public read access to the owning flyout, which the Flyout property hides from
		/// outside code.
		/// </summary>
		public Flyout GetFlyout()
		{
			return this.Flyout;
		}

		#endregion

		#region Properties

		/// <summary>
		/// These wrappers go straight to GetValue and SetValue. Bindings, styles and animations set
		/// the dependency property directly and skip them, so extra logic placed here would not run
		/// for those.
		/// </summary>
		[Description("Gets or sets a title.")]
		[Category(PROPERTY_CATEGORY)]
		public Object Title
		{
			get { return GetValue(TitleProperty); }
			set { SetValue(TitleProperty, value); }
		}

		[Description("Gets or sets a icon.")]
		[Category(PROPERTY_CATEGORY)]
		public Object Icon
		{
			get { return GetValue(IconProperty); }
			set { SetValue(IconProperty, value); }
		}

		[Description("Gets or sets the CornerRadius.")]
		[Category(PROPERTY_CATEGORY)]
		public CornerRadius CornerRadius
		{
			get { return (CornerRadius)GetValue(CornerRadiusProperty); }
			set { SetValue(CornerRadiusProperty, value); }
		}

		[Description("Gets or sets the HightligtCornerRadius.")]
		[Category(PROPERTY_CATEGORY)]
		public CornerRadius HighlightCornerRadius
		{
			get { return (CornerRadius)GetValue(HighlightCornerRadiusProperty); }
			set { SetValue(HighlightCornerRadiusProperty, value); }
		}

		[Description(" Gets or sets the HighlightBorderThickness.")]
		[Category(PROPERTY_CATEGORY)]
		public Thickness HighlightBorderThickness
		{
			get { return (Thickness)GetValue(HighlightBorderThicknessProperty); }
			set { SetValue(HighlightBorderThicknessProperty, value); }
		}

		[Description("Gets or sets the HighlightBorderBrushProperty.")]
		[Category(PROPERTY_CATEGORY)]
		public Brush HighlightBorderBrush
		{
			get { return (Brush)GetValue(HighlightBorderBrushProperty); }
			set { SetValue(HighlightBorderBrushProperty, value); }
		}

		[Description("Gets or sets the color of the focus border.")]
		[Category(PROPERTY_CATEGORY)]
		public Brush FocusColor
		{
			get { return (Brush)GetValue(FocusColorProperty); }
			set { SetValue(FocusColorProperty, value); }
		}

		[Description("Gets or sets the visibility of the north indicator.")]
		[Category(PROPERTY_CATEGORY)]
		public Visibility NorthIndicatorVisibility
		{
			get { return (Visibility)GetValue(NorthIndicatorVisibilityProperty); }
			// Writes through the key, because SetValue on a read-only property's public identifier
			// throws.
			protected internal set { SetValue(NorthIndicatorVisibilityPropertyKey, value); }
		}

		[Description("Gets or sets the visibility of the South indicator.")]
		[Category(PROPERTY_CATEGORY)]
		public Visibility SouthIndicatorVisibility
		{
			get { return (Visibility)GetValue(SouthIndicatorVisibilityProperty); }
			protected internal set { SetValue(SouthIndicatorVisibilityPropertyKey, value); }
		}

		[Description("Gets or sets the visibility of the East indicator.")]
		[Category(PROPERTY_CATEGORY)]
		public Visibility EastIndicatorVisibility
		{
			get { return (Visibility)GetValue(EastIndicatorVisibilityProperty); }
			protected internal set { SetValue(EastIndicatorVisibilityPropertyKey, value); }
		}

		[Description("Gets or sets the visibility of the West indicator.")]
		[Category(PROPERTY_CATEGORY)]
		public Visibility WestIndicatorVisibility
		{
			get { return (Visibility)GetValue(WestIndicatorVisibilityProperty); }
			protected internal set { SetValue(WestIndicatorVisibilityPropertyKey, value); }
		}

		[Description("Gets or sets the is open state for starting a animation.")]
		[Category(PROPERTY_CATEGORY)]
		public Boolean IsOpenForAnimation
		{
			get { return (Boolean)GetValue(IsOpenForAnimationProperty); }
			// Written through its key like the indicator visibilities; the default false holds
			// until it is set.
			protected internal set { SetValue(IsOpenForAnimationPropertyKey, value); }
		}

		[Description("Gets or sets this special state.")]
		[Category(PROPERTY_CATEGORY)]
		public Boolean IsLoadedAferUnloadedAndIsOpen
		{
			get { return (Boolean)GetValue(IsLoadedAferUnloadedAndIsOpenProperty); }
			protected internal set { SetValue(IsLoadedAferUnloadedAndIsOpenPropertyKey, value); }
		}

		#endregion
	}
}
