using System;
using System.Collections.Generic;

namespace SolraVio.Miscellaneous.Tools
{
    /// <summary>
    /// Reads a query string ("a=1&amp;b=x%20y") into its parameters.
    /// </summary>
    public static class WebQueryParametersParser
    {
        #region Methods

        /// <summary>
        /// The parameters of a query string, names and values unescaped ('+' stays as it is). A
        /// name without '=' gets an empty value; a repeated name keeps its last value.
        /// </summary>
        public static Dictionary<string, string> GetParameters(string query)
        {
            var parameters = new Dictionary<string, string>();
            foreach (var pair in (query ?? string.Empty).TrimStart('?').Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                var equals = pair.IndexOf('=');
                var name = equals < 0 ? pair : pair.Substring(0, equals);
                var value = equals < 0 ? string.Empty : pair.Substring(equals + 1);
                parameters[Uri.UnescapeDataString(name)] = Uri.UnescapeDataString(value);
            }
            return parameters;
        }

        #endregion
    }
}
