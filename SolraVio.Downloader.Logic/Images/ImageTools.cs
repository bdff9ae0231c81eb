/*
 * Declares a mutable width-and-height struct and an abstract image toolkit. The toolkit's one
 * shared instance is created from ImageToolsImplementor in the static constructor and reached
 * through Instance.
 */
using System.IO;

namespace SolraVio.Downloader.Logic.Images
{
    /// <summary>
    /// As a struct it is copied on each assignment, so a caller can change a copy's Width or Height
    /// without touching the original.
    /// </summary>
    public struct ImageSize
    {
        public ImageSize(int width, int height)
            : this()
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }
    }

    public abstract class ImageTools
    {
        private static ImageTools _instance;

        static ImageTools()
        {
            _instance = new ImageToolsImplementor();
        }

        protected ImageTools() { }

        public static ImageTools Instance
        {
            get { return _instance; }
        }

        public abstract IImage CreateImageFromStream(System.IO.Stream stream);
        public abstract IImage CreateImageFromFile(string path);
        public abstract IImage CreateImageFromNative(object nativeImage);
        public abstract IImage CreateThumbnail(IImage source, int width, int height);
        public abstract void SaveImageToStream(IImage image, Stream stream);
        public abstract void SaveImageToFile(IImage image, string path);
    }
}
