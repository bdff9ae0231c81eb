// Stand-in for the SharpJSON library (an org.json-style JSON API): a JSON array read by
// Newtonsoft.Json. The Get* forms throw on an index out of range, GetStringDefault returns null.
using Newtonsoft.Json.Linq;

namespace SharpJSON
{
    /// <summary>
    /// A JSON array (an ordered list of values).
    /// </summary>
    public class JSONArray
    {
        #region Fields

        private readonly JArray _array;

        #endregion

        #region Constructors

        /// <summary>
        /// Parses the JSON text of an array.
        /// </summary>
        public JSONArray(string json)
        {
            _array = (JArray)JSONObject.Parse(json);
        }

        internal JSONArray(JArray value)
        {
            _array = value;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The number of values.
        /// </summary>
        public int Length
        {
            get { return _array.Count; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The value at the index: a JSONObject, a JSONArray, a string, a number, a bool or null.
        /// </summary>
        public object Get(int index)
        {
            return JSONObject.Wrap(_array[index]);
        }

        /// <summary>
        /// The value at the index, which must be an object.
        /// </summary>
        public JSONObject GetJSONObject(int index)
        {
            return (JSONObject)Get(index);
        }

        /// <summary>
        /// The value at the index, which must be an array.
        /// </summary>
        public JSONArray GetJSONArray(int index)
        {
            return (JSONArray)Get(index);
        }

        /// <summary>
        /// The value at the index as text.
        /// </summary>
        public string GetString(int index)
        {
            return JSONObject.ToText(_array[index]);
        }

        /// <summary>
        /// The value at the index as text, or null when the index is out of range or the value is null.
        /// </summary>
        public string GetStringDefault(int index)
        {
            if (index < 0 || index >= _array.Count)
            {
                return null;
            }

            return JSONObject.ToText(_array[index]);
        }

        #endregion
    }
}
