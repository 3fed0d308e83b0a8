/*
 * Each public operation of this SI160 connector queues its work on a thread-pool thread and
 * returns 1 at once. Outcomes reach callers only through OnConnectorEvent, as a Progress event
 * followed by Error, Complete or Cancelled. Settings download and upload pass the connection info
 * to _loadConfig or _saveConfig and, on success, hand back the shared _settings object. Data
 * downloads first ask for a CSV path through a save dialog run on its own STA thread, then write
 * logs through _saveLogsToCSV or _forensicSaveLogsToCSV. Event handlers therefore run on a worker
 * thread, not on the caller's thread.
 */
using System;
using Velsavel.Data.Formatting;
using Microsoft.Win32;

namespace Velsavel.Products.Cyvevo.CLUCommon
{
    /// <summary>
    /// product connector for the SI160 cellular logging unit
    /// support of v3 devices and higher, v1 and v2 devices are not supported
    /// </summary>
    public partial class SI160Connector : IProductConnector
    {

        #region IProductConnector implementation

        /// <summary>
        /// event source
        /// </summary>
        public event ProductConnectorEvent OnConnectorEvent;

        /// <summary>
        /// The return value 1 only means the work was queued; the loaded settings arrive later as
        /// the payload of the Complete event.
        /// </summary>
        public int DownloadSettings(ProductConnectionInfo ConInfo)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                // With no subscribers the load still runs, but nothing is reported to anyone.
                if (OnConnectorEvent != null)
                    OnConnectorEvent(ProductConnectorTaskType.DownloadSettings, ProductConnectorEventType.Progress, "Downloading config");
                // On failure the worker raises Error and returns, so Complete never follows an
                // Error for the same call.
                if (!_loadConfig(ConInfo))
                {
                    if (OnConnectorEvent != null)
                        OnConnectorEvent(ProductConnectorTaskType.DownloadSettings, ProductConnectorEventType.Error, "Failed to load config");
                    return;
                }
                // The payload is the object returned by GetProductSettings, which is the _settings
                // field itself, so handlers get the live settings rather than a snapshot.
                if (OnConnectorEvent != null)
                    OnConnectorEvent(ProductConnectorTaskType.DownloadSettings, ProductConnectorEventType.Complete, this.GetProductSettings());
            });

            return 1;
        }

        /// <summary>
        /// Mirrors DownloadSettings, but pushes the settings through _saveConfig; after a
        /// successful save the Complete event again carries the _settings object.
        /// </summary>
        public int UploadSettings(ProductConnectionInfo ConInfo)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                if (OnConnectorEvent != null)
                    OnConnectorEvent(ProductConnectorTaskType.UploadSettings, ProductConnectorEventType.Progress, "Uploading config");

                if (!_saveConfig(ConInfo))
                {
                    if (OnConnectorEvent != null)
                        OnConnectorEvent(ProductConnectorTaskType.UploadSettings, ProductConnectorEventType.Error, "Failed to upload config");
                    return;
                }
                if (OnConnectorEvent != null)
                    OnConnectorEvent(ProductConnectorTaskType.UploadSettings, ProductConnectorEventType.Complete, this.GetProductSettings());
            });

            return 1;
        }

        public int DownloadData(ProductConnectionInfo ConInfo)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                SaveFileDialog dlg = new SaveFileDialog();
                // The suggested file name comes from _settings.SiteName, read on the worker thread
                // when the dialog opens.
                dlg.FileName = _settings.SiteName; // Default file name
                dlg.DefaultExt = ".csv"; // Default file extension
                dlg.Filter = "CSV documents (.csv)|*.csv"; // Filter files by extension 
                // Thread-pool threads are MTA, and the file dialog needs an STA thread, so it is
                // shown through _showDialogSTA.
                bool? result = _showDialogSTA(dlg);
                // ShowDialog returns a nullable bool, and only true counts as acceptance; false or
                // null both lead to the Cancelled event.
                if (result == true)
                {
                    if (OnConnectorEvent != null)
                        OnConnectorEvent(ProductConnectorTaskType.DownloadData, ProductConnectorEventType.Progress, "Downloading data");

                    var CSVFile = dlg.FileName;
                    _saveLogsToCSV(ConInfo, CSVFile);
                    
                    // Complete is raised as soon as _saveLogsToCSV returns, since this code takes
                    // no result from it.
                    if (OnConnectorEvent != null)
                        OnConnectorEvent(ProductConnectorTaskType.DownloadData, ProductConnectorEventType.Complete, "Downloading data done");
                }
                else
                {
                    if (OnConnectorEvent != null)
                        this.OnConnectorEvent(ProductConnectorTaskType.DownloadData, ProductConnectorEventType.Cancelled, "Downloading data cancelled");
                }
            });

            //successfull, task completion runs async
            return 1;
        }

        /// <summary>
        /// Follows the same flow as DownloadData but writes through _forensicSaveLogsToCSV. Its
        /// events use the DownloadData task type, so listeners can tell the two apart only by the
        /// Progress text.
        /// </summary>
        public int ForensicDownloadData(ProductConnectionInfo ConInfo)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.FileName = _settings.SiteName; // Default file name
                dlg.DefaultExt = ".csv"; // Default file extension
                dlg.Filter = "CSV documents (.csv)|*.csv"; // Filter files by extension 
                bool? result = _showDialogSTA(dlg);
                if (result == true)
                {
                    if (OnConnectorEvent != null)
                        OnConnectorEvent(ProductConnectorTaskType.DownloadData, ProductConnectorEventType.Progress, "Downloading eeprom");

                    var CSVFile = dlg.FileName;
                    _forensicSaveLogsToCSV(ConInfo, CSVFile);

                    if (OnConnectorEvent != null)
                        OnConnectorEvent(ProductConnectorTaskType.DownloadData, ProductConnectorEventType.Complete, "Downloading data done");
                }
                else
                {
                    if (OnConnectorEvent != null)
                        this.OnConnectorEvent(ProductConnectorTaskType.DownloadData, ProductConnectorEventType.Cancelled, "Downloading data cancelled");
                }
            });

            //successfull, task completion runs async
            return 1;
        }

        /// <summary>
        /// Runs the dialog on a new STA thread and blocks the calling worker thread on Join until
        /// the user closes it. The closure hands the dialog's result back to the caller.
        /// </summary>
        private static bool? _showDialogSTA(SaveFileDialog dlg)
        {
            bool? result = null;
            var t = new System.Threading.Thread(() => { result = dlg.ShowDialog(); });
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
            // Join makes the call synchronous for the pool thread, so result holds the dialog's
            // answer before it is returned.
            t.Join();
            return result;
        }

        /// <summary>
        /// product settings object for the settings of the SI160
        /// </summary>
        public IProductSettings GetProductSettings()
        {
            // Returns the same instance each time, so changes made through it act on the
            // connector's own settings.
            return _settings;
        }

        public ProductConnectionMethod[] GetSupportedConnectionMethods()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// name of the product this connector is intended for
        /// </summary>
        public string ProductName
        {
            get { return "SI160"; }
        }

        /// <summary>
        /// humen readable description of the product this connector is intended for
        /// </summary>
        public string ProductDescription
        {
            get { return "Cellular logging unit v3 and higher"; }
        }

        public string ConnectorVersion
        {
            get { return "1.00"; }
        }

        public ProductConnectionInfo ConnectionInfo
        {
            get { return _connection; }
        }

        #endregion
    }
}
