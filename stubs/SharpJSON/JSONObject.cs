// Stand-in for the SharpJSON library (an org.json-style JSON API): a JSON object read by
// Newtonsoft.Json. The Get* forms throw on a missing key, the *Default forms return the default.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SharpJSON
{
    /// <summary>
    /// A JSON object (name/value pairs).
    /// </summary>
    public class JSONObject
    {
        #region Fields

        private readonly JObject _object;

        #endregion

        #region Constructors

        /// <summary>
        /// Parses the JSON text of an object.
        /// </summary>
        public JSONObject(string json)
        {
            _object = (JObject)Parse(json);
        }

        internal JSONObject(JObject value)
        {
            _object = value;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The value of the key: a JSONObject, a JSONArray, a string, a number, a bool or null.
        /// </summary>
        public object Get(string key)
        {
            return Wrap(Find(key));
        }

        /// <summary>
        /// The value of the key as text.
        /// </summary>
        public string GetString(string key)
        {
            return ToText(Find(key));
        }

        /// <summary>
        /// The value of the key as an int (a number or a numeric string).
        /// </summary>
        public int GetInt(string key)
        {
            return ToInt(Find(key));
        }

        /// <summary>
        /// The value of the key, which must be an object.
        /// </summary>
        public JSONObject GetJSONObject(string key)
        {
            return (JSONObject)Get(key);
        }

        /// <summary>
        /// The value of the key, which must be an array.
        /// </summary>
        public JSONArray GetJSONArray(string key)
        {
            return (JSONArray)Get(key);
        }

        /// <summary>
        /// The value of the key as text, or defaultValue when the key is missing or null.
        /// </summary>
        public string GetStringDefault(string key, string defaultValue = null)
        {
            JToken token;
            if (!_object.TryGetValue(key, out token) || token.Type == JTokenType.Null)
            {
                return defaultValue;
            }

            return ToText(token);
        }

        /// <summary>
        /// The value of the key when it is an object, otherwise null.
        /// </summary>
        public JSONObject GetJSONObjectDefault(string key)
        {
            JToken token;
            if (!_object.TryGetValue(key, out token))
            {
                return null;
            }

            return Wrap(token) as JSONObject;
        }

        private JToken Find(string key)
        {
            JToken token;
            if (!_object.TryGetValue(key, out token))
            {
                throw new KeyNotFoundException("JSONObject[" + key + "] not found.");
            }

            return token;
        }

        internal static JToken Parse(string json)
        {
            // Dates stay strings, as in the text.
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.Load(reader);
            }
        }

        internal static object Wrap(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    return new JSONObject((JObject)token);
                case JTokenType.Array:
                    return new JSONArray((JArray)token);
                default:
                    return ((JValue)token).Value;
            }
        }

        internal static string ToText(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Null:
                    return null;
                case JTokenType.Object:
                case JTokenType.Array:
                    return token.ToString(Formatting.None);
                case JTokenType.Boolean:
                    return (bool)token ? "true" : "false";
                default:
                    return Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture);
            }
        }

        internal static int ToInt(JToken token)
        {
            if (token.Type == JTokenType.String)
            {
                return (int)double.Parse((string)token, CultureInfo.InvariantCulture);
            }

            return Convert.ToInt32(((JValue)token).Value, CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
