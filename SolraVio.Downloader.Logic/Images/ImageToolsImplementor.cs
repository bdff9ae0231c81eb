using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace SolraVio.Downloader.Logic.Images
{
    /// <summary>
    /// The image operations over System.Drawing: every IImage it makes holds a Bitmap.
    /// </summary>
    public class ImageToolsImplementor : ImageTools
    {
        #region Public methods

        /// <summary>
        /// Reads an image (PNG, JPEG, GIF, BMP) from the stream.
        /// </summary>
        public override IImage CreateImageFromStream(Stream stream)
        {
            // GDI+ reads an image lazily from its stream, so the picture is copied out of it.
            using (var image = Image.FromStream(stream))
            {
                return new BitmapImage(new Bitmap(image));
            }
        }

        /// <summary>
        /// Reads an image file.
        /// </summary>
        public override IImage CreateImageFromFile(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return CreateImageFromStream(stream);
            }
        }

        /// <summary>
        /// Wraps a System.Drawing image.
        /// </summary>
        public override IImage CreateImageFromNative(object nativeImage)
        {
            var bitmap = nativeImage as Bitmap;
            if (bitmap == null)
            {
                var image = nativeImage as Image;
                if (image == null)
                {
                    throw new ArgumentException("A System.Drawing image is expected", "nativeImage");
                }

                bitmap = new Bitmap(image);
            }

            return new BitmapImage(bitmap);
        }

        /// <summary>
        /// A copy of the image drawn at the given size.
        /// </summary>
        public override IImage CreateThumbnail(IImage source, int width, int height)
        {
            var thumbnail = new Bitmap(Math.Max(1, width), Math.Max(1, height));
            using (var graphics = Graphics.FromImage(thumbnail))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage((Image)source.NativeImage, 0, 0, thumbnail.Width, thumbnail.Height);
            }

            return new BitmapImage(thumbnail);
        }

        /// <summary>
        /// Writes the image to the stream as PNG.
        /// </summary>
        public override void SaveImageToStream(IImage image, Stream stream)
        {
            ((Image)image.NativeImage).Save(stream, ImageFormat.Png);
        }

        /// <summary>
        /// Writes the image to a file, as PNG for a .png name and as JPEG otherwise.
        /// </summary>
        public override void SaveImageToFile(IImage image, string path)
        {
            var format = string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase) ? ImageFormat.Png : ImageFormat.Jpeg;
            ((Image)image.NativeImage).Save(path, format);
        }

        #endregion

        #region Nested types

        private class BitmapImage : IImage
        {
            private readonly Bitmap _bitmap;

            public BitmapImage(Bitmap bitmap)
            {
                _bitmap = bitmap;
            }

            public object NativeImage
            {
                get { return _bitmap; }
            }

            public int Width
            {
                get { return _bitmap.Width; }
            }

            public int Height
            {
                get { return _bitmap.Height; }
            }

            public ImageSize Size
            {
                get { return new ImageSize(_bitmap.Width, _bitmap.Height); }
            }
        }

        #endregion
    }
}
