/*
 * WPF binding converter that turns a double width into a Rect at the origin with a fixed height of
 * 98; for example, 300 gives (0, 0, 300, 98).
 */
using System;
using System.Windows;
using System.Windows.Data;
using SolraVio.Miscellaneous.Win.Converters.BaseConverters;

namespace SolraVio.Downloader.UI.Converters
{
    [ValueConversion(typeof(double), typeof(Rect))]
    public class WidthToRectConverter : ConverterBase<WidthToRectConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(value is double)
            {
                try
                {
                    // A negative width makes the Rect constructor throw, and the catch then
                    // returns an empty Rect.
                    return new Rect(0, 0, (double)value, 98);
                }
                catch(Exception)
                {
                    return new Rect();
                }
            }
            return new Rect();
        }
    }
}
