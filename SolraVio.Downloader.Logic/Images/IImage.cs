/*
 * Exposes a wrapped native image object with its width, height and ImageSize.
 */
namespace SolraVio.Downloader.Logic.Images
{
    /// <summary>
    /// Generic image
    /// </summary>
    public interface IImage
    {
        object NativeImage { get; }

        int Width { get; }

        int Height { get; }

        ImageSize Size { get; }
    }
}
