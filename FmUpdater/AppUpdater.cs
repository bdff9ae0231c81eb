using System;
using System.Globalization;
using System.IO;
using System.Net;

namespace FmUpdater
{
    /// <summary>
    /// Asks the update service for the newest version of an application.
    /// </summary>
    public static class AppUpdater
    {
        #region Constants

        private const string CheckUrl = "https://update.vendor.example/check?app={0}&version={1}&lang={2}";

        #endregion

        #region Methods

        /// <summary>
        /// Show when the service names a version newer than the given one; None when it does not
        /// or cannot be asked.
        /// </summary>
        public static UpdateStatus CheckForUpdate(AppType appType, Version version, CultureInfo culture)
        {
            try
            {
                var request = WebRequest.Create(string.Format(CheckUrl, appType, version, culture.TwoLetterISOLanguageName));
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var newest = new Version(reader.ReadToEnd().Trim());
                    return newest > version ? UpdateStatus.Show : UpdateStatus.None;
                }
            }
            catch (WebException)
            {
                return UpdateStatus.None;
            }
        }

        #endregion
    }
}
