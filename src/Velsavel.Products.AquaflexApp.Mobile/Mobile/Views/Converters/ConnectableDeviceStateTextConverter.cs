/*
 * Turns a boxed ConnectableDeviceState into the localized caption of the action a connect button
 * offers: Connect, Cancel while connecting, or Disconnect once connected. Bindings can share the
 * one static Instance. Conversion is one-way only.
 */
using Velsavel.Products.AquaflexApp.Models;
using System;
using Xamarin.Forms;

namespace Velsavel.Products.AquaflexApp.Mobile.Views.Converters
{
    public class ConnectableDeviceStateTextConverter : IValueConverter
    {
        public static ConnectableDeviceStateTextConverter Instance = new ConnectableDeviceStateTextConverter();

        #region IValueConverter implementations

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null binding value gives an empty caption instead of failing the unboxing cast
            // below.
            if (value == null)
            {
                return string.Empty;
            }

            string retValue = string.Empty;

            // Only Available, Connecting and Connected have their own caption.
            switch ((ConnectableDeviceState)value)
            {
                case ConnectableDeviceState.Available:
                    retValue = L10n.Localize("Label_Connect");
                    break;
                case ConnectableDeviceState.Connecting:
                    retValue = L10n.Localize("Label_Cancel");
                    break;
                case ConnectableDeviceState.Connected:
                    retValue = L10n.Localize("Label_Disconnect");
                    break;
                // The failure, loading and unavailable states, and any state not listed (such as
                // Disconnected), fall through to default and show Connect. For example,
                // ConnectionTimeout reads "Connect".
                case ConnectableDeviceState.Cancelled:
                case ConnectableDeviceState.ConnectionFailed:
                case ConnectableDeviceState.ConnectionTimeout:
                case ConnectableDeviceState.LoadingSettings:
                case ConnectableDeviceState.LoadingSettingsFailed:
                case ConnectableDeviceState.Unavailable:
                default:
                    retValue = L10n.Localize("Label_Connect");
                    break;
            }

            return retValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A caption can't be mapped back to a single state, so a two-way binding throws here.
            throw new NotSupportedException();
        }

        #endregion IValueConverter implementations
    }
}
