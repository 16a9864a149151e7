/*
 * Declares a Control that carries three values for its template to show: an image, a version
 * string and a frame color. It has no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LanbeLix.Controls
{
    public class SplashScreen : Control
    {
        public static readonly DependencyProperty SplashScreenImageProperty =
            DependencyProperty.Register("SplashScreenImage", typeof(ImageSource), typeof(SplashScreen), new PropertyMetadata(null));
        /// <summary>
        /// Null by default, like SplashScreenImage, until a caller sets it.
        /// </summary>
        public static readonly DependencyProperty VersionProperty =
            DependencyProperty.Register("Version", typeof(string), typeof(SplashScreen), new PropertyMetadata(null));
        /// <summary>
        /// default(Color) has all four channels at zero, so the default is a fully transparent
        /// color.
        /// </summary>
        public static readonly DependencyProperty FrameColorProperty =
            DependencyProperty.Register("FrameColor", typeof(Color), typeof(SplashScreen), new PropertyMetadata(default(Color)));

        public ImageSource SplashScreenImage
        {
            get { return (ImageSource)GetValue(SplashScreenImageProperty); }
            set { SetValue(SplashScreenImageProperty, value); }
        }

        public string Version
        {
            get { return (string)GetValue(VersionProperty); }
            set { SetValue(VersionProperty, value); }
        }

        public Color FrameColor
        {
            get { return (Color)GetValue(FrameColorProperty); }
            set { SetValue(FrameColorProperty, value); }
        }
    }
}
