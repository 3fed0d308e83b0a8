/*
 * Raises events when sync devices connect or disconnect, and finds available devices
 * asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Velsavel.Data.Sync
{
    public interface ISyncController
    {
        event EventHandler<SyncDeviceEventArgs> DeviceConnected;
        event EventHandler<SyncDeviceEventArgs> DeviceDisconnected;

        Task<IEnumerable<ISyncDevice>> FindSyncDevices();
    }
}
