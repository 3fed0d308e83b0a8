/*
 * Wraps one connectable device for a device list. It picks an icon by device type, and its connect
 * command toggles the device: it disconnects when the device is connected or idle, and otherwise
 * connects and then pushes the page that matches the device's concrete type. Refresh re-checks the
 * command on the main thread, and it runs after busy changes, after the device is replaced and
 * after each connect or disconnect.
 */
using System;
using System.Threading.Tasks;
using Velsavel.Products.SI177;
using Xamarin.Forms;
using Velsavel.Products.AquaflexApp.Mobile.Views.Connect;

namespace Velsavel.Products.AquaflexApp.Mobile.ViewModels.Connect
{
    public class ConnectableDeviceItemViewModel : BaseViewModel
    {
        /// <summary>
        /// Can be swapped later by UpdateFromConnectableDeviceModel, so ConnectableDevice can
        /// return a different instance over time.
        /// </summary>
        private IConnectableDeviceModel _connectableDevice;

        public ConnectableDeviceItemViewModel(IConnectableDeviceModel device)
        {
            _connectableDevice = device;

            // The icon glyph is chosen once here from whether the device is an
            // SI177ConnectableLogger, and UpdateFromConnectableDeviceModel does not recompute it.
            this.Icon = (_connectableDevice as SI177ConnectableLogger) != null ? "\uF293" : "\uF1EB";
        }

        public IConnectableDeviceModel ConnectableDevice
        {
            get { return _connectableDevice; }
        }

        public string Icon
        {
            get;
            private set;
        }

        public Command ConnectCommand
        {
            get
            {
                // Each read builds a new Command with no can-execute predicate, so the busy guard
                // lives inside ExecuteConnectCommand.
                return new Command(
                    async arg => await this.ExecuteConnectCommand());
            }
        }

        public void Refresh()
        {
            // ChangeCanExecute raises an event that bound controls handle, so it is marshalled
            // onto the UI thread because callers may run on a background thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                ConnectCommand.ChangeCanExecute();
            });
        }

        public void UpdateFromConnectableDeviceModel(IConnectableDeviceModel newDevice)
        {
            // A replacement is accepted only when the names match, so an update for a different
            // device is silently ignored.
            if (_connectableDevice.Name == newDevice.Name)
            {
                _connectableDevice = newDevice;

                this.Refresh();
            }
        }

        protected override void OnBusyChanged(bool newState)
        {
            base.OnBusyChanged(newState);
            this.Refresh();
        }

        private async Task ExecuteConnectCommand()
        {

            // Connected or Idle means the tap acts as disconnect, and this path skips the IsBusy
            // guard entirely.
            if (this.ConnectableDevice.State == ConnectableDeviceState.Connected || this.ConnectableDevice.State == ConnectableDeviceState.Idle)
            {
                await _connectableDevice.DisconnectAsync();
                this.Refresh();
                return;
            }

            else if (this.ConnectableDevice.State == ConnectableDeviceState.Off)
            {
                // A device in the Off state cannot be connected, so the tap does nothing.
                return;
            }

            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                await _connectableDevice.ConnectAsync();
                this.Refresh();

                // Navigation happens only if ConnectAsync actually left the device Connected, and
                // the page and view model pair is chosen by the device's concrete type.
                if (this.ConnectableDevice.State == ConnectableDeviceState.Connected)
                {
                    if (_connectableDevice as SI177ConnectableLogger != null)
                    {
                        await this.NavigationService.PushAsync(new ConnectedSI177Page
                        {
                            BindingContext = new ConnectedSI177ViewModel(_connectableDevice as SI177ConnectableLogger)
                        });
                    }
                    else if (_connectableDevice as AquaflexApp.Models.AquaflexWifiConnectableDevice != null)
                    {
                        await this.NavigationService.PushAsync(new ConnectedAquaflexWiFiPage
                        {
                            BindingContext = new ConnectedAquaflexWiFiViewModel(_connectableDevice as AquaflexApp.Models.AquaflexWifiConnectableDevice)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed connect is only logged, and the finally block still clears IsBusy so
                // the item can be tapped again.
                Debug.WriteException(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
