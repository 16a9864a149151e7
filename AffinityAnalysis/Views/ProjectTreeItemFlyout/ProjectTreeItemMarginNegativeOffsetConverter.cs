using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;


namespace AffinityAnalysis.Views.ProjectTreeItemFlyout
{
    /// <summary>
    /// Provides access to and calculates double values used as negative offset.
    /// </summary>
    public class ProjectTreeItemMarginNegativeOffsetConverter : IValueConverter
    {
        #region Methods

        /// <summary>
        /// Converts the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Expects a boxed double; any other value type throws InvalidCastException. Example:
            // width 120 gives Thickness(0, 0, -120, 0).
            var width = (double)value;
            return new Thickness(0, 0, -width, 0);
        }

        /// <summary>
        /// Converts the back.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <exception cref="System.NotSupportedException"></exception>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only; writing back is rejected.
            throw new NotSupportedException();
        }

        #endregion Methods
    }
}
