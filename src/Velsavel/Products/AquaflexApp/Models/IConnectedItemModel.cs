/*
 * Describes items the app can connect to: an enum of connection lifecycle states, and an interface
 * with connection flags, display text and Connect/Disconnect actions.
 */
namespace Velsavel.Products.AquaflexApp.Models
{
    public enum ConnectedItemState
    {
        Available,
        Unavailable,
        Connecting,
        ConnectCancelled,
        Connected,
        ConnectFailed,
        ConnectTimedOut,
        Disconnected,
        LoadingSettings,
        LoadingSettingsFailed,
        /// <summary>
        /// Aliases with the same values as LoadingSettings and LoadingSettingsFailed, so the two
        /// names compare equal.
        /// </summary>
        Loading = LoadingSettings,
        LoadingFailed = LoadingSettingsFailed
    }
    public interface IConnectedItemModel
    {
        bool IsConnecting { get; }

        bool IsConnected { get; }

        bool IsConnectable { get; }

        string Name { get; }

        string Status { get; }

        string ConnectionType { get; }

        void Connect();

        void Disconnect();
    }
}
