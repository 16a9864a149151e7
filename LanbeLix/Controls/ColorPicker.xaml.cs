/*
 * Keeps a chosen color and the palette it is chosen from, on top of XToggleButton's checked state.
 * Each instance starts with its own list built from ColorHelper.ColorPalette. Executing
 * PickColorCommand with a color stores it in PickedColor and then clears IsChecked, so a pick and
 * the return to the unchecked state happen together.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using BrinoZo;
using DORTELIN.XControls;

namespace LanbeLix.Controls
{
    public class ColorPicker : XToggleButton
    {
        public static readonly DependencyProperty PickedColorProperty = DependencyProperty.Register("PickedColor", typeof(Color), typeof(ColorPicker), new PropertyMetadata(default(Color)));
        public static readonly DependencyProperty ColorsPaletteListProperty = DependencyProperty.Register("ColorsPaletteList", typeof(IEnumerable<Color>), typeof(ColorPicker), new PropertyMetadata(null));
        public DelegateCommand<Color> PickColorCommand { get; private set; }

        public ColorPicker()
        {
            PickColorCommand = new DelegateCommand<Color>(PickNewColor);
            // Set as a local value on each instance, so the null metadata default only shows again
            // if the value is cleared.
            ColorsPaletteList = ColorHelper.ColorPalette.ToList();
        }

        static ColorPicker()
        {
            // Makes the control look up a style keyed by ColorPicker rather than by its base type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ColorPicker), new FrameworkPropertyMetadata(typeof(ColorPicker)));
        }

        public Color PickedColor
        {
            get { return (Color)GetValue(PickedColorProperty); }
            set { SetValue(PickedColorProperty, value); }
        }

        public IEnumerable<Color> ColorsPaletteList
        {
            get { return (IEnumerable<Color>)GetValue(ColorsPaletteListProperty); }
            set { SetValue(ColorsPaletteListProperty, value); }
        }

        private void PickNewColor(Color newColor)
        {
            PickedColor = newColor;
            HideColorPalette();
        }

        private void HideColorPalette()
        {
            IsChecked = false;
        }
    }
}
