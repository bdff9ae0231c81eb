using System.Collections.Generic;

namespace GAnalytics.Parameters.Events
{
    /// <summary>
    /// An event hit: category, action and an optional label.
    /// </summary>
    public class EventHit : IParameter
    {
        #region Fields

        private readonly string _category;
        private readonly string _action;
        private readonly string _label;

        #endregion

        #region Constructors

        /// <summary>
        /// An event without a label.
        /// </summary>
        public EventHit(string category, string action)
            : this(category, action, null)
        {
        }

        /// <summary>
        /// An event with a label.
        /// </summary>
        public EventHit(string category, string action, string label)
        {
            _category = category;
            _action = action;
            _label = label;
        }

        #endregion

        #region IParameter

        /// <summary>
        /// The hit type "event", then ec, ea and, when given, el.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Fields
        {
            get
            {
                yield return new KeyValuePair<string, string>("t", "event");
                yield return new KeyValuePair<string, string>("ec", _category);
                yield return new KeyValuePair<string, string>("ea", _action);
                if (_label != null)
                {
                    yield return new KeyValuePair<string, string>("el", _label);
                }
            }
        }

        #endregion
    }
}
