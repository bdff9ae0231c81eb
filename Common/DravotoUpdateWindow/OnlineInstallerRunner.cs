using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace Common.DravotoUpdateWindow
{
    /// <summary>
    /// Downloads the online installer in the user's language and starts it.
    /// </summary>
    public class OnlineInstallerRunner
    {
        #region Constants

        private const string InstallerUrl = "https://update.vendor.example/download/online_installer.exe?lang=";

        #endregion

        private readonly string _language;

        public OnlineInstallerRunner(string language)
        {
            _language = language;
        }

        /// <summary>
        /// Downloads the installer to the temporary folder and starts it; false when it cannot be
        /// downloaded or started.
        /// </summary>
        public bool Run()
        {
            var file = Path.Combine(Path.GetTempPath(), "online_installer_" + _language + ".exe");
            try
            {
                using (var response = WebRequest.Create(InstallerUrl + Uri.EscapeDataString(_language)).GetResponse())
                using (var source = response.GetResponseStream())
                using (var target = File.Create(file))
                {
                    source.CopyTo(target);
                }
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = false });
                return true;
            }
            catch (WebException)
            {
                return false;
            }
            catch (Win32Exception)
            {
                return false;
            }
        }
    }
}
