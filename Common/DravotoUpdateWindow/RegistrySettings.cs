using Microsoft.Win32;

namespace Common.DravotoUpdateWindow
{
    /// <summary>
    /// Text values of the update window kept in the current user's registry under
    /// Software\Dravoto\&lt;application key&gt;.
    /// </summary>
    public class RegistrySettings
    {
        private readonly string _keyPath;

        public RegistrySettings(string applicationKey)
        {
            _keyPath = @"Software\Dravoto\" + applicationKey;
        }

        /// <summary>
        /// The value, or null when it was never set.
        /// </summary>
        public string GetValue(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(_keyPath))
            {
                return key == null ? null : key.GetValue(name) as string;
            }
        }

        /// <summary>
        /// Sets the value; null removes it.
        /// </summary>
        public void SetValue(string name, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(_keyPath))
            {
                if (value == null)
                {
                    key.DeleteValue(name, false);
                }
                else
                {
                    key.SetValue(name, value);
                }
            }
        }
    }
}
