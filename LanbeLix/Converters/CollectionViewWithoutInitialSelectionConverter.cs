/*
 * Binding converter that returns the bound collection's default view with its current item
 * cleared, so a control bound to it starts with no selection.
 */
using System;
using System.ComponentModel;
using System.Windows.Data;

namespace LanbeLix.Converters
{
    public class CollectionViewWithoutInitialSelectionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            ICollectionView collectionView = CollectionViewSource.GetDefaultView(value);
            // Moving to null puts the view before its first item, and the view's CurrentItem
            // becomes null.
            collectionView.MoveCurrentTo(null);
            return collectionView;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
