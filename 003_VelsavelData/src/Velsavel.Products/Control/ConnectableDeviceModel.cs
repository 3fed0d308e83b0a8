using System.Threading.Tasks;

namespace Velsavel.Products
{
    public enum ConnectableDeviceState
    {
        Unavailable = 0,
        Available = 1,
        Connecting = 2,
        ConnectCancelled = 3,
        Connected = 4,
        ConnectFailed = 5,
        ConnectTimedOut = 6,
        Disconnecting = 7,
        Disconnected = 8,
        LoadingSettings = 9,
        LoadingSettingsFailed = 10
    }

    public interface IConnectableDeviceModel
    {
        string Id { get; }

        string Name { get; }

        string ConnectionType { get; }

        ConnectableDeviceState State { get; }

        Task<ConnectableDeviceState> ConnectAsync();

        Task<ConnectableDeviceState> DisconnectAsync();
    }
}
