using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace SolraVio.Miscellaneous.Win.Converters.BaseConverters
{
    /// <summary>
    /// Base of one-way value converters. As a markup extension it hands XAML one shared instance
    /// of the converter T.
    /// </summary>
    public abstract class ConverterBase<T> : MarkupExtension, IValueConverter where T : class, new()
    {
        #region Fields

        private static T _converter;

        #endregion

        #region Methods

        /// <summary>
        /// The shared instance of T.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _converter ?? (_converter = new T());
        }

        /// <summary>
        /// Converts a bound value for the target.
        /// </summary>
        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        /// <summary>
        /// Not supported: the converters are one-way.
        /// </summary>
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
