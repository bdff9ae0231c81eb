using System.Drawing;
using System.Resources;

namespace SolraVio.Downloader.UI.Properties
{
    /// <summary>
    /// The images of Properties/Resources.resx: the unknown album cover and the pictures of the
    /// mood tags, each named after its tag with spaces as underscores.
    /// </summary>
    internal class Resources
    {
        #region Fields

        private static ResourceManager _resourceManager;

        #endregion

        #region Properties

        /// <summary>
        /// The resources of this class.
        /// </summary>
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (_resourceManager == null)
                {
                    _resourceManager = new ResourceManager("SolraVio.Downloader.UI.Properties.Resources", typeof(Resources).Assembly);
                }

                return _resourceManager;
            }
        }

        /// <summary>
        /// The cover shown for an album without one.
        /// </summary>
        internal static Bitmap ImgUnknownAlbumCover
        {
            get { return (Bitmap)ResourceManager.GetObject("ImgUnknownAlbumCover"); }
        }

        #endregion
    }
}
