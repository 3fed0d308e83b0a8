/*
 * Converters for bindings: one negates a bool in both directions, the other turns an SI177 input's
 * connected flag into localized text.
 */
using System;
using Xamarin.Forms;

namespace Velsavel.Products.AquaflexApp.Mobile.Views.Converters
{
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Anything that is not a true bool, null included, converts to true; ConvertBack
            // applies the same rule, so a round trip returns the original bool.
            return !(value is bool && (bool)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(value is bool && (bool)value);
        }
    }

    /// <summary>
    /// Whether the SI177 senses something on an input
    /// </summary>
    public class SI177ConnectableDeviceInputsStateTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A value that is not a bool, such as null before the context is set, shows as empty
            // text.
            if (!(value is bool))
                return string.Empty;

            return L10n.Localize((bool)value ? "Connect_SettingAdvancedInputConnected" : "Connect_SettingAdvancedInputDisconnected");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only; binding it two-way throws when the target changes.
            throw new NotSupportedException();
        }
    }
}
