/*
 * Converts a logger state value into localized status text for binding. An integer value from 1 to
 * 99 is treated as a download percentage. In that case the text is an estimate of the time
 * remaining, averaged from the seconds between successive calls. Any other value is matched to a
 * fixed message for its ConnectableLoggerState member. The timing history lives in static fields,
 * so every binding that uses this converter feeds and reads the same history.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Xamarin.Forms;

using Velsavel.Products;

namespace Velsavel.Products.AquaflexApp
{
    public class LoggerStateMessageConverter : IValueConverter
    {
        public static LoggerStateMessageConverter Instance = new LoggerStateMessageConverter();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return string.Empty;

            var text = string.Empty;
            // The same boxed value is unboxed twice, once as the enum and once as int. The int
            // picks between the progress branch and the state switch.
            var state = (ConnectableLoggerState)value;

            var progress = (int)value;

            if (progress >= 1 && progress < 100)
            {
                var now = DateTime.UtcNow;
                // The seconds since the previous progress call count as the time one percentage
                // step took.
                var diff = (now - lastDownloadTimeUpdate);
                lastDownloadTimeUpdate = now;

                // A gap of more than 20 seconds resets the history and shows a fixed ">5 mins"
                // estimate. The first call always lands here, because it is measured from
                // DateTime.MinValue.
                if (diff.TotalSeconds > 20)
                {
                    downloadTimeDiffs.Clear();
                    text = string.Format(L10n.Localize("Connect_DownloadingRemaining"), ">5", "mins");
                }
                else
                {
                    downloadTimeDiffs.Add(diff.TotalSeconds);
                    var avg = downloadTimeDiffs.Average();
                    // Example: at 40% with an average of 2 s per call, remaining = 60 × 2 = 120 s.
                    // Since 120 is over 90, the text shows round(120 / 60) = 2 mins.
                    var remaining = (100 - progress) * avg;

                    text = string.Format(L10n.Localize("Connect_DownloadingRemaining"), Math.Round((remaining > 90 ? remaining / 60.0 : remaining), 0), remaining > 90 ? "mins" : "secs");

                    Debug.Error("Download: {0}, {1}, {2}", avg, remaining, text);
                }
                return text;
            }
            else
            {
                // Any state without a case leaves the text empty. NoConnection shows the same
                // default download message as DefaultDownloadMessage.
                switch (state)
                {
                    case ConnectableLoggerState.DownLoadNoNewData:
                        text = L10n.Localize("Connect_DownloadNoNewData");
                        break;
                    case ConnectableLoggerState.DownloadingNoData:
                        text = L10n.Localize("Connect_DownloadNoData");
                        break;
                    case ConnectableLoggerState.DownLoadFail:
                        text = L10n.Localize("Connect_DownloadFailed");
                        break;
                    case ConnectableLoggerState.Scanning:
                        text = L10n.Localize("Connect_ScanningData");
                        break;
                    case ConnectableLoggerState.Downloading:
                        text = L10n.Localize("Connect_DownloadStarting");
                        break;
                    case ConnectableLoggerState.DefaultDownloadMessage:
                        text = L10n.Localize("Connect_DefaultDownloadMessage");
                        break;
                    case ConnectableLoggerState.DownLoadBusy:
                        text = L10n.Localize("Connect_DownloadingRemaining");
                        break;
                    case ConnectableLoggerState.NoConnection:
                        text = L10n.Localize("Connect_DefaultDownloadMessage");
                        break;
                    case ConnectableLoggerState.DownloadComplete:
                        text = L10n.Localize("Connect_DownloadComplete");
                        break;
                }
                return text;
            }
        }

        /// <summary>
        /// Static state, so every conversion shares one timestamp and one list of step durations.
        /// </summary>
        private static DateTime lastDownloadTimeUpdate = DateTime.MinValue;
        private static List<double> downloadTimeDiffs = new List<double>();

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
