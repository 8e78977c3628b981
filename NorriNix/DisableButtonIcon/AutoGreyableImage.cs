/*
 * Shows an Image in grey while it is disabled and restores the original picture when it is enabled
 * again. The static constructor attaches a change callback to IsEnabled for this type. The
 * callback swaps Source between the original bitmap and a greyscale conversion of it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System;

namespace NorriNix.DisableButtonIcon
{
    public class AutoGreyableImage : Image
    {
        static AutoGreyableImage()
        {
            // The default stays true, and overriding the metadata attaches the callback to every
            // instance without wiring an event on each one.
            UIElement.IsEnabledProperty.OverrideMetadata(typeof(AutoGreyableImage), new FrameworkPropertyMetadata(true, OnAutoGreyScaleImageIsEnabledPropertyChanged));
        }
        private static void OnAutoGreyScaleImageIsEnabledPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs args)
        {
            AutoGreyableImage target = source as AutoGreyableImage;
            Boolean isIt = Convert.ToBoolean(args.NewValue);
            if (null != target)
            {
                if (!isIt)
                {
                    // The picture is reloaded from its URI string, so the greyscale copy is always
                    // built from a fresh colour bitmap.
                    BitmapImage ImageToChange = new BitmapImage(new Uri(target.Source.ToString()));
                    target.Source = new FormatConvertedBitmap(ImageToChange, PixelFormats.Gray32Float, null, 0);
                    // Gray32Float has no alpha channel, so the colour bitmap is reused as the
                    // opacity mask to keep the original transparent areas.
                    target.OpacityMask = new ImageBrush(ImageToChange);
                }
                else
                {
                    // Re-enabling unwraps the FormatConvertedBitmap made on disable and recovers
                    // the bitmap it was built from.
                    target.Source = ((FormatConvertedBitmap)target.Source).Source;
                    target.OpacityMask = null;
                }
            }
        }
    }
}
