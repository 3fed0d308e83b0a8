/*
 * Starts device scans on the thread pool while keeping at most one scan running, and declares the
 * logging interval choices and the data carried by download progress events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Velsavel.Products
{
    public partial class ConnectableDeviceManager : IConnectableDeviceManager
    {
        private Task<IEnumerable<ConnectableDevice>> _currentScanTask = null;

        protected bool CanStartScan { get { return ((_currentScanTask == null) || (_currentScanTask.IsCompleted)); } }

        public virtual Task<IEnumerable<ConnectableDevice>> ScanAsync()
        {
            // A call made while a scan is still running gets that same task back rather than
            // starting a second Scan.
            if (CanStartScan)
            {
                _currentScanTask = Task.Run<IEnumerable<ConnectableDevice>>(() => { return Scan(); } );
            }
            return _currentScanTask;
        }
        
        /// <summary>
        /// The base policy allows scanning unconditionally; subclasses can override it.
        /// </summary>
        public virtual bool IsScanAllowed()
        {
            return (true);
        }
    }

    public static class ConnectableLoggerOptions
    {
        public static List<string> LogIntervals = new List<string>() { "5m", "15m", "20m", "30m", "1h", "2h", "6h", "12h" };
    }

    public class DownloadProgressChangedEventArgs : EventArgs
    {
        public Data.Types.SensorDataCollection Data { get; set; }
        public ConnectableLoggerState State { get; set; }
        public int Percent          { get; set; }
        public bool Cancel          { get; set; }
    }

}
