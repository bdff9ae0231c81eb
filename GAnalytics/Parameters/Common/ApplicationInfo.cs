using System.Collections.Generic;

namespace GAnalytics.Parameters.Common
{
    /// <summary>
    /// The application name (an) and version (av) fields; a missing one is left out.
    /// </summary>
    public class ApplicationInfo : IParameter
    {
        #region Fields

        private readonly string _appName;
        private readonly string _appVersion;

        #endregion

        public ApplicationInfo(string appName, string appVersion)
        {
            _appName = appName;
            _appVersion = appVersion;
        }

        /// <summary>
        /// The an and av fields.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Fields
        {
            get
            {
                if (_appName != null)
                {
                    yield return new KeyValuePair<string, string>("an", _appName);
                }
                if (_appVersion != null)
                {
                    yield return new KeyValuePair<string, string>("av", _appVersion);
                }
            }
        }
    }
}
