using System.Collections.Generic;

namespace GAnalytics.Parameters
{
    /// <summary>
    /// A part of a hit: one or more Measurement Protocol fields.
    /// </summary>
    public interface IParameter
    {
        /// <summary>
        /// The fields of this part, as name and value, in the order they are sent.
        /// </summary>
        IEnumerable<KeyValuePair<string, string>> Fields { get; }
    }
}
