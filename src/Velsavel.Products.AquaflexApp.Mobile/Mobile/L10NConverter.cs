using System;
using Xamarin.Forms;

namespace Velsavel.Products.AquaflexApp.Mobile
{
    /// <summary>
    /// Localize values in code (put key value directly inside UI markup for easier translate)
    /// </summary>
    public class L10NConverter : IValueConverter
    {
        public static L10NConverter Instance = new L10NConverter();

        /// <summary>
        /// Convert
        /// </summary>
        /// <param name="value">Value is name key</param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The key comes from the converter parameter and the bound value is ignored. A
            // parameter that is not a string throws InvalidCastException.
            return L10n.Localize((string)parameter);
        }

        /// <summary>
        /// Convert Back
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way bindings can use this converter.
            throw new NotSupportedException();
        }
    }

}
