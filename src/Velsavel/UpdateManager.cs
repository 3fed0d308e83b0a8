/*
 * Tracks whether a newer release of the application exists and downloads it, raising
 * PropertyChanged so bound views can show check and download progress. A check requests JSON
 * version details on a thread-pool task, waits up to 30 seconds for the async web response, and
 * compares the returned version with the entry assembly's. The result is kept in
 * LatestVersionInfo, which DownloadUpdateAsync hands to VersionInfo's download, so a successful
 * check has to come first. PropertyChanged is raised on whichever thread runs the continuation.
 */
using System;
using ServiceStack.Text;
using System.Net;
using System.Reflection;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Velsavel
{
    public class UpdateManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Milliseconds; used as the WaitOne limit in DoCheck.
        /// </summary>
        private const int requestTimeout              = 30000;
        /// <summary>
        /// Read once, when the class is first initialized; the environment variable overrides the
        /// default base address.
        /// </summary>
        private static string updateBaseUrl           = Environment.GetEnvironmentVariable("VELSAVEL_UPDATE_URL") ?? "https://update.example/Updates/Applications";
        private string _appName                       = null;
        private Assembly _entryAssembly               = null;
        private VersionInfo _entryVersionInfo         = null;
        private VersionInfo _latestVersionInfo        = null;
        private Task _vInfoCheckTask                  = null;
        private bool _updateAvailable                 = false;
        private bool _updateCheckInProgress           = false;
        private bool _downloadInProgress              = false;
        private int downloadProgress                  = 0;
        public event PropertyChangedEventHandler PropertyChanged;

        public VersionInfo LatestVersionInfo
        {
            get => _latestVersionInfo;
            private set { _latestVersionInfo = value; OnPropertyChanged(nameof(LatestVersionInfo)); }
        }
        
        public bool UpdateAvailable
        {
            get => _updateAvailable;
            private set { _updateAvailable = value; OnPropertyChanged(nameof(UpdateAvailable)); }
        }

        public bool UpdateCheckInProgress
        {
            get => _updateCheckInProgress;
            private set { _updateCheckInProgress = value; OnPropertyChanged(nameof(UpdateCheckInProgress)); }
        }
        
        public bool DownloadInProgress
        {
            get => _downloadInProgress;
            private set { _downloadInProgress = value; OnPropertyChanged(nameof(DownloadInProgress)); }
        }

        public int DownloadProgress
        {
            get => downloadProgress;
            private set { downloadProgress = value; OnPropertyChanged(nameof(DownloadProgress)); }
        }


        public UpdateManager(string appName, Assembly appEntryAssembly)
        {
            _appName = appName;
            _entryAssembly = appEntryAssembly;
            _entryVersionInfo = new VersionInfo(appEntryAssembly);
        }

        public Task<bool> CheckForUpdateAsync()
        {
            return DoCheckForUpdateAsync(_appName, _entryAssembly, 0);
        }

        public Task<bool> CheckForUpdateAsync(int checkDelayMs)
        {
            return DoCheckForUpdateAsync(_appName, _entryAssembly, checkDelayMs);
        }

        /// <summary>
        /// Downloads whatever LatestVersionInfo currently holds, so it relies on an earlier check
        /// having set it.
        /// </summary>
        public Task<bool> DownloadUpdateAsync(Stream destStream)
        {
            return DoDownloadVersionAsync(_latestVersionInfo, destStream);
        }


        /// <summary>
        /// The installed version is read before the request starts. UpdateCheckInProgress is set
        /// here and cleared in the continuation.
        /// </summary>
        private Task<bool> DoCheckForUpdateAsync(string appName, Assembly entryAssembly, int checkDelayms = 0)
        {
            var currentVersion = VersionInfo.GetAssemblyVersion(entryAssembly);
            UpdateCheckInProgress = true;

            var task = GetVersionInfoAsync(appName);
            var updateTask = task.ContinueWith((vt) =>
            {
                // The delay runs after the fetch finishes and blocks a pool thread. With
                // checkDelayms of 2000, the in-progress flag stays true at least two seconds past
                // the response.
                if (checkDelayms > 0) { Task.Delay(checkDelayms).Wait(); }

                UpdateCheckInProgress = false;
                // On failure, LatestVersionInfo and UpdateAvailable keep their earlier values and
                // the earlier UpdateAvailable is returned. The fault is read here rather than
                // rethrown, so the returned task does not fault.
                if (vt.Exception == null)
                {
                    LatestVersionInfo = vt.Result;
                    UpdateAvailable = vt.Result.Version > currentVersion;
                }
                return UpdateAvailable;
            });
            return updateTask;
        }

        private Task<bool> DoDownloadVersionAsync(VersionInfo versionInfo, Stream destStream)
        {
            DownloadInProgress = true;
            var task = versionInfo.DownloadUpdateAsync(destStream, (vinfo, progress) => { DownloadProgress = progress; });
            // Turns a faulted or cancelled download into false instead of an exception. dt.Result
            // is only read when neither holds.
            return task.ContinueWith((dt) => { DownloadInProgress = false; return !dt.IsFaulted && !dt.IsCanceled && dt.Result; } );
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public static Task<VersionInfo> GetVersionInfoAsync(string appName)
        {
            return DoCheck(appName);
        }


        private static Task<VersionInfo> DoCheck(string appName)
        {
            // Wraps the Begin/End web request in Task.Run so the blocking wait below stays off the
            // caller's thread.
            return Task.Run(() =>
            {
                var url = MakeAppUrl(appName) + "?format=json";
                VersionInfo updateDetails = null;
                Exception requestError = null;

                var uri = new Uri(url);
                var request = WebRequest.Create(uri) as HttpWebRequest;
                request.Method = "GET";
                request.ContentType = "application/json";

                using (var resetEvent = new ManualResetEvent(false))
                {
                    var cb = request.BeginGetResponse((ar) =>
                    {
                        try
                        {
                            using (var response = request.EndGetResponse(ar))
                            using (var stream = new StreamReader(response.GetResponseStream()))
                            {
                                updateDetails = new VersionInfo(stream.ReadToEnd());
                            }
                        }
                        catch (Exception ex)
                        {
                            requestError = ex;
                        }
                        finally
                        {
                            // After a timeout, the using block may already have disposed the event
                            // when this callback runs, so the disposal exception is ignored.
                            try { resetEvent.Set(); } catch (ObjectDisposedException) { }
                        }
                    }, request);

                    // On timeout, the request is aborted and the task faults.
                    // DoCheckForUpdateAsync then sees this as vt.Exception.
                    if (!resetEvent.WaitOne(requestTimeout))
                    {
                        request.Abort();
                        throw new Exception("Web request timed out");
                    }
                }
                // An error caught inside the callback is rethrown here so that it faults the
                // returned task.
                if (requestError != null) { throw requestError; }
                return updateDetails;
            });
        }

        /// <summary>
        /// An empty version gives base/appName, and "1.2" gives base/appName/1.2. DoCheck appends
        /// the JSON format query itself.
        /// </summary>
        internal static string MakeAppUrl(string appName, string appVersion = "")
        {
            var version = string.IsNullOrEmpty(appVersion) ? "" : "/";
            var url = $"{updateBaseUrl}/{appName}{version}{appVersion}";
            return url;
        }
    }
}
