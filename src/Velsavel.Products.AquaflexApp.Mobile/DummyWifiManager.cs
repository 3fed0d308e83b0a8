/*
 * A placeholder IWifiManager. IsAvailable and IsScanning are always false, and one shared empty
 * list stands for both discovered and connected devices. Every scan, connect and disconnect call
 * throws NotImplementedException, and the declared events are never raised. Unlike the Bluetooth
 * placeholder, DeviceLost here carries discovery event args.
 */
using System;
using System.Collections.Generic;

namespace Velsavel.Products.AquaflexApp
{
    public class DummyWifiManager : IWifiManager
    {
        public event EventHandler<VelsavelServiceStatusEventArg> ServiceStatus;
        public event EventHandler<VelsavelDeviceDiscoveredEventArg> DeviceDiscovered;
        public event EventHandler<VelsavelDeviceDiscoveredEventArg> DeviceLost;
        public event EventHandler<VelsavelDeviceConnectionEventArg> DeviceConnected;
        public event EventHandler<VelsavelDeviceConnectionEventArg> DeviceDisconnected;
        public event EventHandler<VelsavelDeviceScanCompleteEventArg> ScanComplete;

        /// <summary>
        /// DiscoveredDevices and ConnectedDevices both expose this one list, so a change made
        /// through either property is visible through the other.
        /// </summary>
        private List<IVelsavelDevice> emptylist = new List<IVelsavelDevice>();

        public bool IsAvailable { get { return false; } }

        public bool IsScanning { get { return false; } }

        public List<IVelsavelDevice> DiscoveredDevices { get { return emptylist; } }

        public List<IVelsavelDevice> ConnectedDevices { get { return emptylist; } }

        /// <summary>
        /// Code that reaches here without first checking IsAvailable gets an exception.
        /// </summary>
        public void BeginScanningForDevices()
        {
            throw new NotImplementedException();
        }

        public void StopScanningForDevices()
        {
            throw new NotImplementedException();
        }

        public void ConnectToDevice(IVelsavelDevice device)
        {
            throw new NotImplementedException();
        }

        public void DisconnectDevice(IVelsavelDevice device)
        {
            throw new NotImplementedException();
        }
    }
}
