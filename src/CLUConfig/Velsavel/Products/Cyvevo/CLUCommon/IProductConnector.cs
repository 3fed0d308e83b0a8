/*
 * Defines the contract for a product plug-in that moves settings and data to and from a device.
 * Callers check its identity and supported connection methods, call a task method with a
 * ProductConnectionInfo, and follow the results through OnConnectorEvent.
 */
using System;
using System.ComponentModel;

namespace Velsavel.Products.Cyvevo.CLUCommon
{
    public enum ProductConnectionMethod { TCPIP, Serial, USB }
    public enum ProductConnectorEventType { Complete, Progress, Cancelled, Error }
    public enum ProductConnectorTaskType { DownloadSettings, UploadSettings, DownloadData }

    /// <summary>
    /// Raised when a task completes, reports progress, is cancelled or fails; the contract does not
    /// fix the type of EventArg.
    /// </summary>
    public delegate void ProductConnectorEvent(ProductConnectorTaskType TaskType, ProductConnectorEventType EventType, object EventArg);

    public interface IProductConnector
    {        
        string ProductName { get; }
        string ProductDescription { get; }
        string ConnectorVersion { get; }
        ProductConnectionInfo ConnectionInfo { get; }

        event ProductConnectorEvent OnConnectorEvent;

        int DownloadSettings(ProductConnectionInfo ConInfo);
        int UploadSettings(ProductConnectionInfo ConInfo);

        // gets data from the clu
        int DownloadData(ProductConnectionInfo ConInfo);

        // get the interface that contains UI screens
        IProductSettings GetProductSettings();

        ProductConnectionMethod[] GetSupportedConnectionMethods();
    }

    //interface for implementing custom UI's
    public interface IProductSettings : INotifyPropertyChanged, IDataErrorInfo
    {
        string[] GetPropertyNames();
    }    
}
