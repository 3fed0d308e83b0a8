/*
 * Carries a sync device alongside an event or an error: SyncDeviceEventArgs hands it to event
 * handlers, and SyncDeviceException pairs it with an error message.
 */
using System;

namespace Velsavel.Data.Sync
{
    public class SyncDeviceEventArgs : EventArgs
    {
        public ISyncDevice Device { get; private set; }

        public SyncDeviceEventArgs(ISyncDevice device)
        {
            Device = device;
        }
    }

    public class SyncDeviceException : Exception
    {
        public ISyncDevice Device { get; private set; }

        public SyncDeviceException(ISyncDevice device, string message) : base(message)
        {
            Device = device;
        }
    }
}
