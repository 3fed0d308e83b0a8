/*
 * Holds two binding converters for ConnectableDeviceState values. One returns a bool availability
 * flag; the other returns the localized caption for a connect button. Both give a neutral value
 * for null, and both throw from ConvertBack, so they only work in one-way bindings.
 */
using System;
using System.Globalization;

using Xamarin.Forms;

using Velsavel.Products;

namespace Velsavel.Products.AquaflexApp
{
    public class ConnectableItemStateIsAvailableConverter : IValueConverter
    {
        public static ConnectableItemStateIsAvailableConverter Instance = new ConnectableItemStateIsAvailableConverter();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return false;

            // A non-null value that is not a boxed ConnectableDeviceState fails this cast.
            var state = (ConnectableDeviceState)value;

            bool result = false;

            // Every state listed here yields true. Only null, or a state with no case, yields
            // false.
            switch (state)
            {
                case ConnectableDeviceState.NotConnected:
                    result = true;
                    break;
                case ConnectableDeviceState.Connected:
                    result = true;
                    break;
                case ConnectableDeviceState.Connecting:
                    result = true;
                    break;
                case ConnectableDeviceState.Disconnecting:
                    result = true;
                    break;
                case ConnectableDeviceState.Disconnected:
                    result = true;
                    break;
                case ConnectableDeviceState.ConnectionFailed:
                    result = true;
                    break;
                case ConnectableDeviceState.ConnectTimedOut:
                    result = true;
                    break;
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class ConnectableItemStateButtonTextConverter : IValueConverter
    {
        public static ConnectableItemStateButtonTextConverter Instance = new ConnectableItemStateButtonTextConverter();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return string.Empty;

            // A null value yields an empty caption; any other non-state value fails the cast.
            var state = (ConnectableDeviceState)value;

            var result = string.Empty;

            // The button reads Cancel while connecting and Disconnect while connected. Every other
            // state reads Connect, including Disconnecting, ConnectTimedOut and any state without
            // a case.
            switch (state)
            {
                case ConnectableDeviceState.NotConnected:
                    result = L10n.Localize("Label_Connect");
                    break;
                case ConnectableDeviceState.Connecting:
                    result = L10n.Localize("Label_Cancel");
                    break;
                case ConnectableDeviceState.Connected:
                    result = L10n.Localize("Label_Disconnect");
                    break;
                case ConnectableDeviceState.Disconnecting:
                    result = L10n.Localize("Label_Connect");
                    break;
                case ConnectableDeviceState.ConnectTimedOut:
                    result = L10n.Localize("Label_Connect");
                    break;
                default:
                    result = L10n.Localize("Label_Connect");
                    break;
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
