using System.Collections.Generic;

namespace Common.Interfaces
{
    /// <summary>
    /// The product settings, by name.
    /// </summary>
    public interface IWebSettings
    {
        /// <summary>
        /// The value of each setting.
        /// </summary>
        IDictionary<string, string> Settings { get; }
    }
}
