using System;
using Xamarin.Forms;

namespace Velsavel.Products.AquaflexApp
{
    /// <summary>
    /// Velsavel device.
    /// </summary>
    public interface IVelsavelDevice
    {
        #region Events

        /// <summary>
        /// Raised when device connected.
        /// </summary>
        event EventHandler Connected;

        /// <summary>
        /// Raised when device disconnected.
        /// </summary>
        event EventHandler Disconnected;

        /// <summary>
        /// Raised when device fails to connect.
        /// </summary>
        event EventHandler<VelsavelDeviceConnectFailedEventArgs> ConnectFailed;

        #endregion // Events

        #region Properties

        /// <summary>
        /// Type of connection.
        /// </summary>
        string ConnectionType { get; }

        /// <summary>
        /// Address of device.
        /// </summary>
        string Address { get; }

        /// <summary>
        /// Returns true if device is connected.
        /// </summary>
        bool IsConnected { get; }

        #endregion // Properties

        #region Methods

        /// <summary>
        /// Connect.
        /// </summary>
        void Connect();

        /// <summary>
        /// Disconnect.
        /// </summary>
        void Disconnect();

        #endregion // Methods
    }
}
