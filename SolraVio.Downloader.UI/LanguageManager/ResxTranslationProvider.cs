using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace SolraVio.Downloader.UI.LanguageManager
{
    /// <summary>
    /// Takes the texts from resources: those of the current UI culture, falling back through its
    /// parent cultures to the neutral resources.
    /// </summary>
    public class ResxTranslationProvider : ITranslationProvider
    {
        #region Fields

        private readonly ResourceManager _resourceManager;

        #endregion

        #region Constructors

        /// <summary>
        /// A provider over the given resources.
        /// </summary>
        public ResxTranslationProvider(ResourceManager resourceManager)
        {
            _resourceManager = resourceManager;
        }

        #endregion

        #region ITranslationProvider Members

        /// <summary>
        /// The resource of the key; null when no culture has it.
        /// </summary>
        public object Translate(string key)
        {
            return _resourceManager.GetObject(key);
        }

        /// <summary>
        /// The cultures that have resources of their own, the neutral one included.
        /// </summary>
        public IEnumerable<CultureInfo> Languages
        {
            get
            {
                return CultureInfo.GetCultures(CultureTypes.AllCultures)
                    .Where(culture => _resourceManager.GetResourceSet(culture, true, false) != null)
                    .ToList();
            }
        }

        #endregion
    }
}
