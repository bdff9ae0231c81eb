/*
 * Declares string key-value preference lookup and appending.
 */
namespace SolraVio.Playback
{
    public interface IPreferencesStorage
    {
        /// <summary>
        /// The bool result reports the lookup, and the text comes back through value.
        /// </summary>
        bool GetPreference(string key, out string value);
        void AppendPreference(string key, string value);
    }
}
