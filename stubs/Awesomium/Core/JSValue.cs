// Stand-in for the Awesomium browser engine (Awesomium.Core): a value handed between JavaScript
// and .NET, with JavaScript's conversions.
using System;
using System.Globalization;

namespace Awesomium.Core
{
    /// <summary>
    /// A JavaScript value: null, a boolean, an integer, a double or a string.
    /// </summary>
    public class JSValue
    {
        #region Fields

        private readonly object _value;

        #endregion

        #region Constructors

        /// <summary>
        /// The null value.
        /// </summary>
        public JSValue()
        {
            Type = JSValueType.Null;
        }

        /// <summary>
        /// A boolean value.
        /// </summary>
        public JSValue(bool value)
        {
            Type = JSValueType.Boolean;
            _value = value;
        }

        /// <summary>
        /// An integer value.
        /// </summary>
        public JSValue(int value)
        {
            Type = JSValueType.Integer;
            _value = value;
        }

        /// <summary>
        /// A double value.
        /// </summary>
        public JSValue(double value)
        {
            Type = JSValueType.Double;
            _value = value;
        }

        /// <summary>
        /// A string value; a null string gives the null value.
        /// </summary>
        public JSValue(string value)
        {
            Type = value == null ? JSValueType.Null : JSValueType.String;
            _value = value;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The type of the value.
        /// </summary>
        public JSValueType Type { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// The value as a boolean, by JavaScript's truth rules.
        /// </summary>
        public bool ToBoolean()
        {
            switch (Type)
            {
                case JSValueType.Boolean:
                    return (bool)_value;
                case JSValueType.Integer:
                case JSValueType.Double:
                    double number = ToDouble();
                    return number != 0 && !double.IsNaN(number);
                case JSValueType.String:
                    return ((string)_value).Length > 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The value as a double; NaN for text that is no number.
        /// </summary>
        public double ToDouble()
        {
            switch (Type)
            {
                case JSValueType.Boolean:
                    return (bool)_value ? 1 : 0;
                case JSValueType.Integer:
                    return (int)_value;
                case JSValueType.Double:
                    return (double)_value;
                case JSValueType.String:
                    double number;
                    string text = ((string)_value).Trim();
                    if (text.Length == 0)
                    {
                        return 0;
                    }
                    return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : double.NaN;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// The value as an integer, its fraction cut off; 0 for NaN or Infinity.
        /// </summary>
        public int ToInteger()
        {
            double number = ToDouble();
            if (double.IsNaN(number) || double.IsInfinity(number))
            {
                return 0;
            }
            return (int)Math.Truncate(number);
        }

        /// <summary>
        /// The value as JavaScript writes it.
        /// </summary>
        public override string ToString()
        {
            switch (Type)
            {
                case JSValueType.Boolean:
                    return (bool)_value ? "true" : "false";
                case JSValueType.Integer:
                    return ((int)_value).ToString(CultureInfo.InvariantCulture);
                case JSValueType.Double:
                    return ((double)_value).ToString("R", CultureInfo.InvariantCulture);
                case JSValueType.String:
                    return (string)_value;
                default:
                    return "null";
            }
        }

        #endregion
    }
}
