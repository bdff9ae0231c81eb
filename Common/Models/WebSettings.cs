using System.Collections.Generic;
using Common.Interfaces;
using Newtonsoft.Json;

namespace Common.Models
{
    /// <summary>
    /// Product settings read from their JSON content.
    /// </summary>
    public class WebSettings : IWebSettings
    {
        public WebSettings(string content)
        {
            Settings = JsonConvert.DeserializeObject<Dictionary<string, string>>(content);
        }

        /// <summary>
        /// The value of each setting.
        /// </summary>
        public IDictionary<string, string> Settings { get; private set; }
    }
}
