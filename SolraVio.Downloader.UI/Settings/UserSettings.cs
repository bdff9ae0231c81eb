using System;

namespace SolraVio.Downloader.UI.Settings
{
    /// <summary>
    /// The user's settings, kept under a registry key of the current user. Each property reads or
    /// writes the registry at once; a value never written has its default.
    /// </summary>
    public class UserSettings : IUserSettings
    {
        #region Constants

        private const double DefaultVolumeLevel = 50;

        #endregion

        #region Fields

        private readonly string _registryPath;

        #endregion

        #region Constructors

        /// <summary>
        /// The settings under the given key path of HKEY_CURRENT_USER.
        /// </summary>
        public UserSettings(string registryPath)
        {
            if (string.IsNullOrEmpty(registryPath))
            {
                throw new ArgumentNullException("registryPath");
            }

            _registryPath = registryPath;
        }

        #endregion

        #region IUserSettings Members

        /// <summary>
        /// The folder downloads are saved to; the user's music folder by default.
        /// </summary>
        public string SaveToFolder
        {
            get { return RegistryValues.Read(_registryPath, "SaveToFolder") ?? Environment.GetFolderPath(Environment.SpecialFolder.MyMusic); }
            set { RegistryValues.Write(_registryPath, "SaveToFolder", value); }
        }

        /// <summary>
        /// True to save into SaveToFolder without asking; true by default.
        /// </summary>
        public bool IsSaveToFolderAutomatically
        {
            get { return RegistryValues.ReadBool(_registryPath, "IsSaveToFolderAutomatically") ?? true; }
            set { RegistryValues.Write(_registryPath, "IsSaveToFolderAutomatically", value); }
        }

        /// <summary>
        /// True to save an album into a folder of its own; true by default.
        /// </summary>
        public bool IsCreateDirectoryStructureForAlbum
        {
            get { return RegistryValues.ReadBool(_registryPath, "IsCreateDirectoryStructureForAlbum") ?? true; }
            set { RegistryValues.Write(_registryPath, "IsCreateDirectoryStructureForAlbum", value); }
        }

        /// <summary>
        /// The download speed limit; 0 (no limit) by default.
        /// </summary>
        public int LimitOfSpeedDownload
        {
            get { return RegistryValues.ReadInt(_registryPath, "LimitOfSpeedDownload", 0); }
            set { RegistryValues.Write(_registryPath, "LimitOfSpeedDownload", value); }
        }

        /// <summary>
        /// The player volume, 0 to 100; 50 by default.
        /// </summary>
        public double VolumeLevel
        {
            get { return RegistryValues.ReadDouble(_registryPath, "VolumeLevel", DefaultVolumeLevel); }
            set { RegistryValues.Write(_registryPath, "VolumeLevel", value); }
        }

        /// <summary>
        /// The name of the color theme; null until one is chosen.
        /// </summary>
        public string ColorTheme
        {
            get { return RegistryValues.Read(_registryPath, "ColorTheme"); }
            set { RegistryValues.Write(_registryPath, "ColorTheme", value); }
        }

        /// <summary>
        /// The culture name of the chosen language; null until one is chosen.
        /// </summary>
        public string Culture
        {
            get { return RegistryValues.Read(_registryPath, "Culture"); }
            set { RegistryValues.Write(_registryPath, "Culture", value); }
        }

        /// <summary>
        /// True once a download has completed; false by default.
        /// </summary>
        public bool HasAnyDownloadsCompleted
        {
            get { return RegistryValues.ReadBool(_registryPath, "HasAnyDownloadsCompleted") ?? false; }
            set { RegistryValues.Write(_registryPath, "HasAnyDownloadsCompleted", value); }
        }

        #endregion
    }
}
