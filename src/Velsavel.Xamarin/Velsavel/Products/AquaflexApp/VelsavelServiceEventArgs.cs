using System;

namespace Velsavel.Products.AquaflexApp
{
    /// <summary>
    /// Arguments of IVelsavelDevice.ConnectFailed.
    /// </summary>
    public class VelsavelDeviceConnectFailedEventArgs : EventArgs
    {
        /// <summary>
        /// Why the connection failed.
        /// </summary>
        public string Message { get; set; }
    }

    /// <summary>
    /// Arguments of a service status change (IHockeyApp.ServiceStatus).
    /// </summary>
    public class VelsavelServiceStatusEventArg : EventArgs
    {
        /// <summary>
        /// Returns true if service is available.
        /// </summary>
        public bool IsAvailable { get; set; }
    }
}
