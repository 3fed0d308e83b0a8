/*
 * Connection states of a device, and the contract for connecting and disconnecting it
 * asynchronously. Each call returns the state it ended in.
 */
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
        LoadingSettingsFailed = 10,
        Idle = 11,
        Off = 12,
        Downloading = 13,
        NotConnected = 14,

        // the names the loggers and the view models use for the states above
        Scanned = Available,
        /// <summary>
        /// Because aliases share values, Enum.ToString may print either name, and a switch cannot
        /// list two aliases of one value as separate cases.
        /// </summary>
        Cancelled = ConnectCancelled,
        FailedToConnect = ConnectFailed,
        ConnectionFailed = ConnectFailed,
        Error = ConnectFailed,
        ConnectionTimeout = ConnectTimedOut,
        FailedToRead = LoadingSettingsFailed,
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
