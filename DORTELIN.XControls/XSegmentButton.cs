/*
 * An XButton that also carries a SegmentPosition, defaulting to Middle, which styles can read to
 * shape each button in a row of segments; the class itself never acts on the value.
 */
using System.Windows;

namespace DORTELIN.XControls
{
    public class XSegmentButton : XButton
    {
        private const string PROPERTY_CATEGORY = "XSegmentedButton Properties";

        /// <summary>
        ///     the segment position
        /// </summary>
        public static readonly DependencyProperty SegmentPositionProperty =
            DependencyProperty.Register("SegmentPosition", typeof (Enum.ElementPosition), typeof (XSegmentButton), new PropertyMetadata(Enum.ElementPosition.Middle));

        #region Properties

        /// <summary>
        /// Gets or sets the position of the segment.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the position of the segment.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public Enum.ElementPosition SegmentPosition {
            // An unset button reports the registered default, Middle.
            get { return (Enum.ElementPosition) GetValue(SegmentPositionProperty); }
            set { SetValue(SegmentPositionProperty, value); }
        }

        #endregion
    }
}
