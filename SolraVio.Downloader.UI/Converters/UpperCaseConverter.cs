/*
 * WPF binding converter that upper-cases strings using the invariant culture, whatever culture the
 * binding passes in.
 */
using System;
using System.Windows.Data;
using SolraVio.Miscellaneous.Win.Converters.BaseConverters;

namespace SolraVio.Downloader.UI.Converters
{
    [ValueConversion(typeof(string), typeof(string))]
    class UpperCaseConverter : ConverterBase<UpperCaseConverter>
    {
        #region Overrides of ConverterBase<UpperCaseConverter>

        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null is turned into an empty string and any non-string yields empty as well, so a
            // value of 42 gives "" rather than "42".
            if (value == null)
                value = string.Empty;

            if (value is string)
            {
                try
                {
                    return value.ToString().ToUpperInvariant();
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
            else
            {
                return string.Empty;
            }

        }
        #endregion
    }
}
