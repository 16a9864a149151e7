/*
 * One-way WPF converter that turns an acquisition mode into its display label through
 * DetectorLabel. Strings pass through unchanged, and any other value the helper rejects becomes
 * null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using PririVik.Renletia.DataModel.Types;
using LanbeLix;

namespace ApplicationFramework.ViewModels
{
    public class AcquisitionModeFullDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string)
            {
                return value;
            }
            // Checked only after the string case, so a string is never validated or converted.
            if (!ConverterHelper.IsValidValueForConverter<sAcquisitionMode.AcquisitionModes>(value))
            {
                return null;
            }
            return ((sAcquisitionMode.AcquisitionModes)value).DetectorLabel();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings can use this converter; converting back always throws.
            throw new NotSupportedException();
        }
    }

    public static class AcquisitionModeExtensions
    {
        /// <summary>
        /// Each listed mode maps to a fixed label; a mode not listed, such as a member added to the
        /// enum later, throws NotImplementedException naming that value.
        /// </summary>
        public static string DetectorLabel(this sAcquisitionMode.AcquisitionModes acquisitionMode)
        {
            switch (acquisitionMode)
            {
                case sAcquisitionMode.AcquisitionModes.unknown:
                    return "Unknown acquisition-mode";
                case sAcquisitionMode.AcquisitionModes.cR:
                    return "Nano - RED";
                case sAcquisitionMode.AcquisitionModes.cG:
                    return "Nano - GREEN";
                case sAcquisitionMode.AcquisitionModes.cB:
                    return "Nano - BLUE";
                case sAcquisitionMode.AcquisitionModes.cP:
                    return "Pico - RED";
                case sAcquisitionMode.AcquisitionModes.cU:
                    return "LabelFree";
                default:
                    throw new NotImplementedException(String.Format("Unsupported acquisition-mode '{0}'", acquisitionMode));
            }
        }
    }
}
