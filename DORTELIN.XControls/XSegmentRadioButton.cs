/*
 * Adds a single dependency property, SegmentPosition, to the radio button, giving where the button
 * sits within a segmented group; it reads Middle until something sets it.
 */
using System.Windows;
using System.ComponentModel;
using DORTELIN.XControls.Enum;

namespace DORTELIN.XControls
{
    public class XSegmentRadioButton : XRadioButton
    {
        #region Constant

        /// <summary>
        /// Groups SegmentPosition under this heading in a designer's property grid through the
        /// Category attribute below.
        /// </summary>
        private const string PROPERTY_CATEGORY = "XSegmentedRadioButton Properties";

        #endregion

        #region Dependency properties

        /// <summary>
        /// Identifies the <see cref="SegmentPosition"/> dependency property key.
        /// </summary>
        public static readonly DependencyProperty SegmentPositionProperty =
            DependencyProperty.Register(
                "SegmentPosition",
                typeof(ElementPosition),
                typeof(XSegmentRadioButton),
                new PropertyMetadata(ElementPosition.Middle));

        /// <summary>
        /// Gets or sets the SegmentPosition on a Control.
        /// </summary>
        [Description("Gets or sets the position of the segment."),
         Category(PROPERTY_CATEGORY)]
        public ElementPosition SegmentPosition
        {
            // When no value has been set, GetValue returns the registered default,
            // ElementPosition.Middle.
            get { return (ElementPosition)GetValue(SegmentPositionProperty); }
            // Stored through the dependency property system, so bindings, styles and triggers can
            // set or react to this value.
            set { SetValue(SegmentPositionProperty, value); }
        }

        #endregion
    }
}
