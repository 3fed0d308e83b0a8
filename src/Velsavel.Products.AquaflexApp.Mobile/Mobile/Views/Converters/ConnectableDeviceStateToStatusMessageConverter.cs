/*
 * Turns a boxed ConnectableDeviceState into a localized status sentence by looking up one resource
 * key for each state. Disconnected and Available share the Connect_StatusAvailable key. The
 * loading states use Connect_LoadingSettings and Connect_LoadingSettingsFailed. Null input, and
 * any enum value without a case, give an empty string. Conversion is one-way, and ConvertBack
 * always throws NotSupportedException.
 */
using Velsavel.Products.AquaflexApp.Models;
using System;
using Xamarin.Forms;

namespace Velsavel.Products.AquaflexApp.Mobile.Views.Converters
{
    public class ConnectableDeviceStateToStatusMessageConverter : IValueConverter
    {
        /// <summary>
        /// A single shared instance for bindings to reference. The converter holds no other state.
        /// </summary>
        public static ConnectableDeviceStateToStatusMessageConverter Instance = new ConnectableDeviceStateToStatusMessageConverter();

        #region IValueConverter implementations

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }

            // This stays empty when no case below matches, so an unmatched state shows no message
            // rather than failing.
            string retValue = string.Empty;

            switch ((ConnectableDeviceState)value)
            {
                // A dropped connection reads the same as a device that is ready to connect,
                // because both states use the available status.
                case ConnectableDeviceState.Disconnected:
                    retValue = L10n.Localize("Connect_StatusAvailable");
                    break;
                case ConnectableDeviceState.Available:
                    retValue = L10n.Localize("Connect_StatusAvailable");
                    break;
                case ConnectableDeviceState.Cancelled:
                    retValue = L10n.Localize("Connect_StatusCancelled");
                    break;
                case ConnectableDeviceState.Connected:
                    retValue = L10n.Localize("Connect_StatusConnected");
                    break;
                case ConnectableDeviceState.ConnectionFailed:
                    retValue = L10n.Localize("Connect_StatusFailed");
                    break;
                case ConnectableDeviceState.Connecting:
                    retValue = L10n.Localize("Connect_StatusConnecting");
                    break;
                case ConnectableDeviceState.ConnectionTimeout:
                    retValue = L10n.Localize("Connect_StatusTimeout");
                    break;
                case ConnectableDeviceState.Unavailable:
                    retValue = L10n.Localize("Connect_StatusUnavailable");
                    break;
                case ConnectableDeviceState.LoadingSettings:
                    retValue = L10n.Localize("Connect_LoadingSettings");
                    break;
                case ConnectableDeviceState.LoadingSettingsFailed:
                    retValue = L10n.Localize("Connect_LoadingSettingsFailed");
                    break;
            }

            return retValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion IValueConverter implementations
    }
}
