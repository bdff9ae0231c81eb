/*
 * Turns a System.Drawing image, bare or inside an IImage, into a WPF BitmapImage by writing it as
 * PNG into memory and decoding it back from there.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolraVio.Downloader.Logic.Images;
using SolraVio.Miscellaneous.Win.Converters.BaseConverters;

namespace SolraVio.Downloader.UI.Converters
{
    [ValueConversion(typeof(object), typeof(ImageSource))]
    public class BitmapToImageSourceConverter : ConverterBase<BitmapToImageSourceConverter>
    {
        /// <summary>
        /// Shows a System.Drawing image, or an IImage holding one, in WPF; anything else, null
        /// included, gives no picture.
        /// </summary>
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var image = value is IImage ? ((IImage)value).NativeImage : value;
            var picture = image as System.Drawing.Image;
            if (picture == null)
                return null;

            using (var stream = new MemoryStream())
            {
                picture.Save(stream, ImageFormat.Png);
                // Saving leaves the position at the end of the stream, and the decoder must read
                // from the start.
                stream.Position = 0;
                var source = new BitmapImage();
                source.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the picture survives the
                // stream being disposed at the end of the using block.
                source.CacheOption = BitmapCacheOption.OnLoad;
                source.StreamSource = stream;
                source.EndInit();
                // A frozen source is read-only and can be used from threads other than the one
                // that created it.
                source.Freeze();
                return source;
            }
        }
    }
}
