using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Common.Services.ContentProcessing
{
    /// <summary>
    /// Accepts product settings: a JSON object of text values that holds Start_Product_Update.
    /// </summary>
    public class WebSettingsValidator : IContentValidator
    {
        /// <summary>
        /// True when the content is such an object.
        /// </summary>
        public bool IsValid(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return false;
            }
            try
            {
                var settings = JsonConvert.DeserializeObject<Dictionary<string, string>>(content);
                return settings != null && settings.ContainsKey("Start_Product_Update");
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
