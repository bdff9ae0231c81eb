using System.Collections.Generic;

namespace GAnalytics.Parameters.Common
{
    /// <summary>
    /// The session-control field (sc) that starts or ends the session with the hit carrying it.
    /// </summary>
    public sealed class SessionControl : IParameter
    {
        #region Fields

        /// <summary>
        /// Starts a new session with this hit.
        /// </summary>
        public static readonly SessionControl Start = new SessionControl("start");

        /// <summary>
        /// Ends the session with this hit.
        /// </summary>
        public static readonly SessionControl End = new SessionControl("end");

        private readonly string _value;

        #endregion

        private SessionControl(string value)
        {
            _value = value;
        }

        /// <summary>
        /// The sc field.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Fields
        {
            get { yield return new KeyValuePair<string, string>("sc", _value); }
        }
    }
}
