/*
 * Logger download states encoded as a single integer. Negative values are failure or no-progress
 * outcomes, and 1 to 100 track progress up to DownloadComplete. Values above 100 mark further
 * outcomes.
 */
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
        DownloadComplete = 100,

        // the download percentages 1..99 are the busy range of IsBusy
        FirmwareUpdateStarting = Downloading,
        /// <summary>
        /// LoggerError equals DownloadComplete (100), so the two cannot be told apart by value.
        /// </summary>
        LoggerError = DownloadComplete,

        // the names the loggers and the view models use for the states above
        NoData = DownloadNoData,
        UpToDate = DownloadNoNewData,
        StartingDownload = DownloadStarting,
        Processing = DownloadProcessing,
        SavingDataToProfile = DownloadProcessing,
        Completed = DownloadComplete,
        Complete = DownloadComplete,
        Finished = DownloadComplete,
        Successful = DownloadComplete,
        DownloadCanceled = DownloadCancelled,

        /// <summary>
        /// Continues the negative codes after DownloadCancelled (-7), down to -12.
        /// </summary>
        Erasing = -8,
        TooManyReadFails = -9,
        Unknown = -10,
        DisconnectingFromLogger = -11,
        DownloadCanceling = -12,
        SuccessfulButLocalTimeUpdated = 101,
        SensorPreferencesRecovered = 102
    }
}
