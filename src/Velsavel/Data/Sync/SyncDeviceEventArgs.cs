/*
 * Event data for ISyncController, carrying the device that connected or disconnected.
 */
using System;
using Velsavel.Data.Types;

namespace Velsavel.Data.Sync
{
    public class SyncDeviceEventArgs : EventArgs
    {
        public ISyncDevice Device { get; set; }
    }
}
