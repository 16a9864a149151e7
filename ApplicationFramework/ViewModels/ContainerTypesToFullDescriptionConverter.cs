/*
 * One-way WPF converter that returns a container type's FullDescription for either the
 * ContainerTypes enum or sContainerType itself. Anything else gives an empty string rather than
 * null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using PririVik.Renletia.DataModel.Types;
using LanbeLix;

namespace ApplicationFramework.ViewModels
{
    public class ContainerTypesToFullDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            sContainerType containerType;
            if (ConverterHelper.IsValidValueForConverter<sContainerType.ContainerTypes>(value))
            {
                // The enum is tested first and turned into sContainerType by its explicit
                // conversion, so both kinds of input end at the same FullDescription.
                containerType = (sContainerType)(sContainerType.ContainerTypes)value;
            }
            else if (ConverterHelper.IsValidValueForConverter<sContainerType>(value))
            {
                containerType = (sContainerType)value;
            }
            else
            {
                return "";
            }
            return containerType.FullDescription;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
