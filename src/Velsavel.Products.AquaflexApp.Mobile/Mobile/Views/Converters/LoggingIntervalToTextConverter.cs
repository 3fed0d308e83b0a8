/*
 * Formats a logging interval given in whole seconds as short text with one unit suffix (s, m, h or
 * d), and parses that text back. Convert picks the largest unit the value reaches and truncates
 * with integer division, so a round trip can lose time: 5400 becomes "1h" and reads back as 3600.
 * Zero is shown as "None" and converts back to 0.
 */
using System;
using Xamarin.Forms;

namespace Velsavel.Products.AquaflexApp.Mobile.Views.Converters
{
    public class LoggingIntervalToTextConverter : IValueConverter
    {
        public static LoggingIntervalToTextConverter Instance = new LoggingIntervalToTextConverter();

        #region IValueConverter implementations

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }

            // The value must be a boxed Int32. A negative count lands in the seconds branch, so -5
            // becomes "-5s".
            var seconds = (Int32)value;

            if(seconds == 0)
            {
                return "None";
            }

            if(seconds < 60)
            {
                return seconds.ToString() + "s";
            }

            if (seconds < 3600)
            {
                // Integer division drops the remainder, so 90 seconds gives 1 and shows "1m".
                return (seconds / 60).ToString() + "m";
            }

            if (seconds < 86400)
            {
                return (seconds / 3600).ToString() + "h";
            }

            return (seconds / 86400).ToString() + "d";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return 0;
            }

            string intervalString = (string)value;

            if(intervalString == "None")
            {
                return 0;
            }

            // Text with an unknown suffix returns 0. Non-numeric text before a known suffix makes
            // Int32.Parse throw.
            if(intervalString.EndsWith("s"))
            {
                return Int32.Parse(intervalString.TrimEnd('s'));
            }

            if (intervalString.EndsWith("m"))
            {
                return Int32.Parse(intervalString.TrimEnd('m')) * 60;
            }

            if (intervalString.EndsWith("h"))
            {
                return Int32.Parse(intervalString.TrimEnd('h')) * 3600;
            }

            if (intervalString.EndsWith("d"))
            {
                return Int32.Parse(intervalString.TrimEnd('d')) * 86400;
            }

            return 0;
        }

        #endregion IValueConverter implementations
    }
}
