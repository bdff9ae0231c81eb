using System;
using System.Globalization;
using Microsoft.Win32;

namespace SolraVio.Downloader.UI.Settings
{
    /// <summary>
    /// Reads and writes the settings as text values of a key under HKEY_CURRENT_USER, in the
    /// invariant culture.
    /// </summary>
    internal static class RegistryValues
    {
        #region Methods

        /// <summary>
        /// The value's text; null when the key or the value does not exist.
        /// </summary>
        public static string Read(string registryPath, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The value as a bool; null when it is missing or no bool.
        /// </summary>
        public static bool? ReadBool(string registryPath, string name)
        {
            bool value;
            return bool.TryParse(Read(registryPath, name), out value) ? value : (bool?)null;
        }

        /// <summary>
        /// The value as an int; defaultValue when it is missing or no number.
        /// </summary>
        public static int ReadInt(string registryPath, string name, int defaultValue)
        {
            int value;
            return int.TryParse(Read(registryPath, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>
        /// The value as a double; defaultValue when it is missing or no number.
        /// </summary>
        public static double ReadDouble(string registryPath, string name, double defaultValue)
        {
            double value;
            return double.TryParse(Read(registryPath, name), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Writes the value's text, creating the key when needed; null deletes the value.
        /// </summary>
        public static void Write(string registryPath, string name, object value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryPath))
            {
                if (value == null)
                {
                    key.DeleteValue(name, false);
                }
                else
                {
                    key.SetValue(name, Convert.ToString(value, CultureInfo.InvariantCulture));
                }
            }
        }

        #endregion
    }
}
