using System;
using System.Reflection;
using Microsoft.Win32;

namespace Common
{
    /// <summary>
    /// The settings of one of the maker's applications, kept in the current user's registry under
    /// Software\Dravoto\&lt;application type&gt;.
    /// </summary>
    public class ApplicationSettings
    {
        #region Types

        /// <summary>
        /// The maker's applications.
        /// </summary>
        public enum ApplicationType
        {
            DravotoYoutubeToMp3
        }

        #endregion

        #region Constants

        private const string UserIdValue = "UserID";
        private const string IsStatisticsInstalledValue = "IsStatisticsInstalled";
        private const string UpdateCountValue = "UpdateCount";

        #endregion

        #region Fields

        private readonly ApplicationType _applicationType;
        private readonly string _keyPath;

        #endregion

        #region Constructors

        /// <summary>
        /// Loads the settings of the application; the first time, makes its user id and keeps it.
        /// </summary>
        public ApplicationSettings(ApplicationType applicationType)
            : this(applicationType, @"Software\Dravoto\" + applicationType)
        {
        }

        internal ApplicationSettings(ApplicationType applicationType, string keyPath)
        {
            _applicationType = applicationType;
            _keyPath = keyPath;
            using (var key = Registry.CurrentUser.CreateSubKey(_keyPath))
            {
                Guid userId;
                if (!Guid.TryParse(key.GetValue(UserIdValue) as string, out userId))
                {
                    userId = Guid.NewGuid();
                    key.SetValue(UserIdValue, userId.ToString());
                }
                UserID = userId;
                IsStatisticsInstalled = Convert.ToInt32(key.GetValue(IsStatisticsInstalledValue, 0)) != 0;
                UpdateCount = Convert.ToInt32(key.GetValue(UpdateCountValue, 0));
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// The assembly of the running program; its version is the application version.
        /// </summary>
        public static Assembly ProgramAssembly { get; set; }

        /// <summary>
        /// The id of this user, made once and kept.
        /// </summary>
        public Guid UserID { get; private set; }

        /// <summary>
        /// Whether the user agreed to usage statistics when installing.
        /// </summary>
        public bool IsStatisticsInstalled { get; set; }

        /// <summary>
        /// How many times the update offer was shown.
        /// </summary>
        public int UpdateCount { get; set; }

        /// <summary>
        /// The short name of the application, as the statistics name it.
        /// </summary>
        public string CurrentApplicationShortName
        {
            get
            {
                switch (_applicationType)
                {
                    case ApplicationType.DravotoYoutubeToMp3:
                        return "YoutubeToMp3";
                    default:
                        return _applicationType.ToString();
                }
            }
        }

        /// <summary>
        /// The version of the program assembly.
        /// </summary>
        public string Version
        {
            get { return ProgramAssembly.GetName().Version.ToString(); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Writes all settings to the registry.
        /// </summary>
        public void SaveToRegistry()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(_keyPath))
            {
                key.SetValue(UserIdValue, UserID.ToString());
                key.SetValue(IsStatisticsInstalledValue, IsStatisticsInstalled ? 1 : 0);
                key.SetValue(UpdateCountValue, UpdateCount);
            }
        }

        /// <summary>
        /// Writes only the update offer count to the registry.
        /// </summary>
        public void SaveToRegistryUpdateCount()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(_keyPath))
            {
                key.SetValue(UpdateCountValue, UpdateCount);
            }
        }

        #endregion
    }
}
