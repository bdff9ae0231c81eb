using System;
using Awesomium.Core;
using Microsoft.Win32;

namespace SolraVio.AwesomiumUtils
{
    /// <summary>
    ///   Utility class for working with Awesomium
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Only the presence of this key under HKEY_LOCAL_MACHINE is tested; no value inside it is
        /// read.
        /// </summary>
        private const string FlashPlayerKeyPath = @"SOFTWARE\Macromedia\FlashPlayerPlugin";

        /// <summary>
        ///   Gets a safe time span value from the specified JS function.
        /// </summary>
        /// <param name="func">JS function that returns value in seconds</param>
        /// <returns>Time span</returns>
        public static TimeSpan GetSafeTimeSpanValue(Func<JSValue> func)
        {
            // Zero is returned whenever the function gives null or a non-numeric type.
            var value = TimeSpan.Zero;

            var nativeValue = func();
            if (nativeValue != null)
            {
                if (nativeValue.Type == JSValueType.Integer || nativeValue.Type == JSValueType.Double)
                {
                    // A Double is truncated to whole seconds here, so 2.9 becomes 2 and any value
                    // under one second gives TimeSpan.Zero.
                    var seconds = nativeValue.ToInteger();
                    value = TimeSpan.FromSeconds(seconds);
                }
            }

            return value;
        }

        /// <summary>
        ///   Gets the safe boolean value from the specified JS function.
        /// </summary>
        /// <param name="func">JS function</param>
        /// <returns>Boolean value</returns>
        public static bool GetSafeBooleanValue(Func<JSValue> func)
        {
            bool value = false;

            var nativeValue = func();
            // Truthy values of other types still return false; only a real Boolean is read.
            if (nativeValue != null && nativeValue.Type == JSValueType.Boolean)
            {
                value = nativeValue.ToBoolean();
            }

            return value;
        }

        /// <summary>
        ///   Gets the double value from the specified JS function.
        /// </summary>
        /// <param name="func">JS function</param>
        /// <returns>Double value</returns>
        public static double GetSafeDoubleValue(Func<JSValue> func)
        {
            var value = 0d;

            var nativeValue = func();
            if (nativeValue != null)
            {
                if (nativeValue.Type == JSValueType.Double)
                {
                    value = nativeValue.ToDouble();
                }
                // Integer is checked separately and widened to double; any other type, including
                // null, leaves the default 0.
                if (nativeValue.Type == JSValueType.Integer)
                {
                    value = nativeValue.ToInteger();
                }
            }
            return value;
        }

        /// <summary>
        ///   Gets the integer value from the specified JS function.
        /// </summary>
        /// <param name="func">JS function</param>
        /// <returns>Integer value</returns>
        public static int GetSafeIntValue(Func<JSValue> func)
        {
            var value = 0;
            var nativeValue = func();
            // Only Integer is accepted, so a Double such as 3.0 falls back to 0 rather than being
            // converted.
            if (nativeValue != null && nativeValue.Type == JSValueType.Integer)
            {
                value = nativeValue.ToInteger();
            }
            return value;
        }

        /// <summary>
        ///   Gets the string value from the specified JS function.
        /// </summary>
        /// <param name="func">JS function</param>
        /// <returns>String</returns>
        public static string GetSafeStringValue(Func<JSValue> func)
        {
            var value = string.Empty;
            var nativeValue = func();
            // Only a String-typed value is converted; numbers or booleans return an empty string,
            // not their text form.
            if (nativeValue != null && nativeValue.Type == JSValueType.String)
            {
                value = nativeValue.ToString();
            }
            return value;
        }

        /// <summary>
        ///   Gets a value indicating whether [flash player is available].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [flash player is available]; otherwise, <c>false</c>.
        /// </value>
        public static bool FlashPlayerAvailable
        {
            get
            {
                // Opened read-only and disposed at once. A null subkey means the key is absent,
                // which reads as not available.
                using (var subkey = Registry.LocalMachine.OpenSubKey(FlashPlayerKeyPath, false))
                {
                    return (subkey != null);
                }
            }
        }
    }
}
