using System;

namespace SolraVio.Downloader.UI.Settings
{
    /// <summary>
    /// The program's own settings, kept under a registry key of the current user. Each property
    /// reads or writes the registry at once; null means never set.
    /// </summary>
    public class SystemSettings : ISystemSettings
    {
        #region Fields

        private readonly string _registryPath;

        /// <summary>
        /// The key of the licence data; none of these settings is kept there.
        /// </summary>
        private readonly string _licenceRegistryPath;

        #endregion

        #region Constructors

        /// <summary>
        /// The settings under the given key path of HKEY_CURRENT_USER, with the key path of the
        /// licence data.
        /// </summary>
        public SystemSettings(string registryPath, string licenceRegistryPath)
        {
            if (string.IsNullOrEmpty(registryPath))
            {
                throw new ArgumentNullException("registryPath");
            }

            _registryPath = registryPath;
            _licenceRegistryPath = licenceRegistryPath;
        }

        #endregion

        #region ISystemSettings Members

        /// <summary>
        /// Whether YouTube is searched for content; null when never set.
        /// </summary>
        public bool? IsYoutubeContentEnabled
        {
            get { return RegistryValues.ReadBool(_registryPath, "IsYoutubeContentEnabled"); }
            set { RegistryValues.Write(_registryPath, "IsYoutubeContentEnabled", value); }
        }

        /// <summary>
        /// The name of the genre tab shown last; null when never set.
        /// </summary>
        public string LastShownMusicTag
        {
            get { return RegistryValues.Read(_registryPath, "LastShownMusicTag"); }
            set { RegistryValues.Write(_registryPath, "LastShownMusicTag", value); }
        }

        /// <summary>
        /// Whether the tags tab has been shown once; null when never set.
        /// </summary>
        public bool? TagTabWasShown
        {
            get { return RegistryValues.ReadBool(_registryPath, "TagTabWasShown"); }
            set { RegistryValues.Write(_registryPath, "TagTabWasShown", value); }
        }

        #endregion
    }
}
