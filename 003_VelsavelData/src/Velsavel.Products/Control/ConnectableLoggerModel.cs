using Velsavel.Data;
using Velsavel.Data.Charting;
using Velsavel.Data.Types;

namespace Velsavel.Products
{
    public enum ConnectableLoggerState
    {
        Idle = 0,
        DownloadStarting = -1,
        DownloadScanning = -2,
        DownloadFailed = -3,
        DownloadConnectionLost = -4,
        DownloadNoData = -5,
        DownloadNoNewData = -6,
        DownloadCancelled = -7,

        Downloading = 1,
        DownloadProcessing = 80,
        DownloadComplete = 100
    }
}
