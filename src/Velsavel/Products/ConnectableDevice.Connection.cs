using System;

namespace Velsavel.Products
{
    public abstract partial class ConnectableDevice
    {
        /// <summary>
        /// Connects to the device; run by ConnectAsync on a worker thread
        /// </summary>
        protected virtual void Connect()
        {
            // Devices that can connect must override this; the exception faults ConnectAsync's
            // inner task, which sets State to ConnectFailed.
            throw new NotSupportedException(GetType().Name + " can not connect");
        }

        /// <summary>
        /// Disconnects from the device; run by DisconnectAsync on a worker thread
        /// </summary>
        protected virtual void Disconnect()
        {
        }
    }
}
