/*
 * Contracts for platform services that the shared app code calls and each platform implements:
 * file storage, error reports, mail, a base URL, and device discovery with its event arguments. A
 * device manager scans, raises DeviceDiscovered and then ScanComplete, and connects or disconnects
 * the devices it found. Wi-Fi and Bluetooth managers each add a DeviceLost event with their own
 * argument type. Wi-Fi devices expose Try operations on a connect model; Bluetooth devices read
 * and write characteristics by uuid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp.Models;

namespace Velsavel.Products.AquaflexApp
{
    /// <summary>
    /// Files of the app on the phone's storage
    /// </summary>
    public interface IVelsavelIO
    {
        string GetStoragePath();
        string GetTempPath();
        void WriteToFile(string path, string content);
        void DeleteFile(string path);
        Stream CreateFile(string path);
        Stream OpenFile(string path);
    }

    public interface IErrorReporting
    {
        /// <summary>
        /// Takes the exception to report; the interface also exposes a temp path of its own.
        /// </summary>
        void WriteReport(Exception ex);
        string GetTempPath();
    }

    /// <summary>
    /// Sends an email through the phone's mail app; done is called with true once it was handed on
    /// </summary>
    public interface ISendMailService
    {
        void ComposeMail(string[] to, string subject, string body, string[] attachments, Action<bool> done);
    }

    public interface IBaseUrl
    {
        string Get();
    }

    public class VelsavelDeviceDiscoveredEventArg : EventArgs
    {
        public IVelsavelDevice Device { get; set; }
    }

    public class VelsavelDeviceConnectionEventArg : EventArgs
    {
        public IVelsavelDevice Device { get; set; }
    }

    public class VelsavelDeviceScanCompleteEventArg : EventArgs
    {
        /// <summary>
        /// The devices known when the scan finished.
        /// </summary>
        public List<IVelsavelDevice> Devices { get; set; }
    }

    /// <summary>
    /// Finds and connects the devices of one kind of connection
    /// </summary>
    public interface IVelsavelDeviceManager
    {
        /// <summary>
        /// Raised with IsAvailable when the connection service becomes available or unavailable.
        /// </summary>
        event EventHandler<VelsavelServiceStatusEventArg> ServiceStatus;
        event EventHandler<VelsavelDeviceDiscoveredEventArg> DeviceDiscovered;
        event EventHandler<VelsavelDeviceConnectionEventArg> DeviceConnected;
        event EventHandler<VelsavelDeviceConnectionEventArg> DeviceDisconnected;
        event EventHandler<VelsavelDeviceScanCompleteEventArg> ScanComplete;

        bool IsAvailable { get; }
        bool IsScanning { get; }
        /// <summary>
        /// Devices found by scanning; ConnectedDevices lists those currently connected.
        /// </summary>
        List<IVelsavelDevice> DiscoveredDevices { get; }
        List<IVelsavelDevice> ConnectedDevices { get; }

        void BeginScanningForDevices();
        void StopScanningForDevices();
        /// <summary>
        /// Takes a device from the discovered list; the DeviceConnected and DeviceDisconnected
        /// events report the results.
        /// </summary>
        void ConnectToDevice(IVelsavelDevice device);
        void DisconnectDevice(IVelsavelDevice device);
    }

    public interface IWifiManager : IVelsavelDeviceManager
    {
        /// <summary>
        /// Wi-Fi reports a lost device with the discovery argument type, while Bluetooth uses the
        /// connection argument type.
        /// </summary>
        event EventHandler<VelsavelDeviceDiscoveredEventArg> DeviceLost;
    }

    public interface IBluetoothManager : IVelsavelDeviceManager
    {
        event EventHandler<VelsavelDeviceConnectionEventArg> DeviceLost;
    }

    public interface IWifiVelsavelDevice : IVelsavelDevice
    {
        bool TryConnectToProduct();
        /// <summary>
        /// Each Try member acts on the connect model it is given and reports success as a bool.
        /// </summary>
        bool TryToLoadProductToModel(AquaflexWifiConnectModel model);
        bool TrySetTime(AquaflexWifiConnectModel model, DateTime time);
        bool TrySetLogInterval(AquaflexWifiConnectModel model, int interval);
        bool TryResetLogging(AquaflexWifiConnectModel model);
        /// <summary>
        /// from is optional and defaults to null; the result is a SensorDataCollection rather than
        /// a bool.
        /// </summary>
        SensorDataCollection TryDownloadData(AquaflexWifiConnectModel model, DateTime? from = null);
    }

    public interface IBluetoothVelsavelDevice : IVelsavelDevice
    {
        /// <summary>
        /// Characteristics are addressed by uuid string; a write reports success as a bool and a
        /// read returns raw bytes.
        /// </summary>
        bool WriteCharacteristic(string uuid, byte[] value);
        byte[] ReadCharacteristic(string uuid);
        void BeginReliableConnection();
        void EndReliableConnection();
    }
}
