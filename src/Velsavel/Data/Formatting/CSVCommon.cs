/*
 * Builds the culture for CSV text: English (US) numbers, day/month/year dates with a literal
 * slash, 12-hour times to the minute, and a.m./p.m. markers.
 */
using System.Globalization;

namespace Velsavel.Data.Formatting
{
    public class CSVCommon
    {
        public static CultureInfo GetCSVCulture()
        {
            CultureInfo myCI = new CultureInfo("en-US");
            myCI.DateTimeFormat.PMDesignator = "p.m.";
            myCI.DateTimeFormat.AMDesignator = "a.m.";
            myCI.DateTimeFormat.ShortDatePattern = @"dd\/MM\/yyyy";
            myCI.DateTimeFormat.LongTimePattern = "hh:mm tt";
            return myCI;
        }
    }
}
