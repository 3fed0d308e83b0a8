/*
 * Holds the SI160's settings as strings in one dictionary keyed by setting name, with each
 * property reading and writing its own key. Set raises PropertyChanged only when the stored text
 * changes, so assigning the same value again notifies nobody. GetPropertyNames finds the settings
 * by reflection over the writable string properties. Error walks that list through the indexer and
 * returns the first message it gets. The indexer validates only the two timer intervals and the
 * alarm timeout; every other name yields null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace Velsavel.Products.Cyvevo.CLUCommon
{
    /// <summary>
    /// settings of the SI160, as read with "config get" and written with "config set" by the SI160Connector
    /// </summary>
    public class SI160Settings : IProductSettings
    {
        /// <summary>
        /// Backing store for all settings, keyed by the same name each property passes to Get and
        /// Set; a key is absent until its property is first given a value that differs from what
        /// Get returns.
        /// </summary>
        Dictionary<string, string> _values = new Dictionary<string, string>();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A missing key reads as an empty string rather than null, so the indexer can test Length
        /// without a null check.
        /// </summary>
        private string Get(string name)
        {
            string value;
            return _values.TryGetValue(name, out value) ? value : string.Empty;
        }

        /// <summary>
        /// The comparison goes through Get, so setting a never-stored setting to an empty string
        /// stores nothing and raises no event.
        /// </summary>
        private void Set(string name, string value)
        {
            if (Get(name) == value)
                return;
            _values[name] = value;
            // The event carries the setting name, which equals the property name because each
            // property passes its own name as the key.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Each property uses its own name as the key, so the dictionary key, the PropertyChanged
        /// name and the name GetPropertyNames reports all agree; a new setting needs only one more
        /// line of this form.
        /// </summary>
        public string Serial { get { return Get("Serial"); } set { Set("Serial", value); } }
        public string InputConfigCh1 { get { return Get("InputConfigCh1"); } set { Set("InputConfigCh1", value); } }
        public string InputConfigCh2 { get { return Get("InputConfigCh2"); } set { Set("InputConfigCh2", value); } }
        public string InputConfigCh3 { get { return Get("InputConfigCh3"); } set { Set("InputConfigCh3", value); } }
        public string InputConfigCh4 { get { return Get("InputConfigCh4"); } set { Set("InputConfigCh4", value); } }
        public string Aquaflex1Config { get { return Get("Aquaflex1Config"); } set { Set("Aquaflex1Config", value); } }
        public string Aquaflex2Config { get { return Get("Aquaflex2Config"); } set { Set("Aquaflex2Config", value); } }
        public string InputNameCh1 { get { return Get("InputNameCh1"); } set { Set("InputNameCh1", value); } }
        public string InputNameCh2 { get { return Get("InputNameCh2"); } set { Set("InputNameCh2", value); } }
        public string InputNameCh3 { get { return Get("InputNameCh3"); } set { Set("InputNameCh3", value); } }
        public string InputNameCh4 { get { return Get("InputNameCh4"); } set { Set("InputNameCh4", value); } }
        public string Aquaflex1Name { get { return Get("Aquaflex1Name"); } set { Set("Aquaflex1Name", value); } }
        public string Aquaflex2Name { get { return Get("Aquaflex2Name"); } set { Set("Aquaflex2Name", value); } }
        public string InputScaleCh1 { get { return Get("InputScaleCh1"); } set { Set("InputScaleCh1", value); } }
        public string InputScaleCh2 { get { return Get("InputScaleCh2"); } set { Set("InputScaleCh2", value); } }
        public string InputScaleCh3 { get { return Get("InputScaleCh3"); } set { Set("InputScaleCh3", value); } }
        public string InputScaleCh4 { get { return Get("InputScaleCh4"); } set { Set("InputScaleCh4", value); } }
        public string BatteryThreshold { get { return Get("BatteryThreshold"); } set { Set("BatteryThreshold", value); } }
        public string LogTimerInterval { get { return Get("LogTimerInterval"); } set { Set("LogTimerInterval", value); } }
        public string SystemFlags { get { return Get("SystemFlags"); } set { Set("SystemFlags", value); } }
        public string FtpTimerInterval { get { return Get("FtpTimerInterval"); } set { Set("FtpTimerInterval", value); } }
        public string FtpAddress { get { return Get("FtpAddress"); } set { Set("FtpAddress", value); } }
        public string FtpUser { get { return Get("FtpUser"); } set { Set("FtpUser", value); } }
        public string FtpPassword { get { return Get("FtpPassword"); } set { Set("FtpPassword", value); } }
        public string FtpFolder { get { return Get("FtpFolder"); } set { Set("FtpFolder", value); } }
        public string SiteName { get { return Get("SiteName"); } set { Set("SiteName", value); } }
        public string SiteIdentifier { get { return Get("SiteIdentifier"); } set { Set("SiteIdentifier", value); } }
        public string CompanyName { get { return Get("CompanyName"); } set { Set("CompanyName", value); } }
        public string UID { get { return Get("UID"); } set { Set("UID", value); } }
        public string HttpAddress { get { return Get("HttpAddress"); } set { Set("HttpAddress", value); } }
        public string HttpToken { get { return Get("HttpToken"); } set { Set("HttpToken", value); } }
        public string NetworkApn { get { return Get("NetworkApn"); } set { Set("NetworkApn", value); } }
        public string NetworkUser { get { return Get("NetworkUser"); } set { Set("NetworkUser", value); } }
        public string NetworkPassword { get { return Get("NetworkPassword"); } set { Set("NetworkPassword", value); } }
        public string AlarmTimeout { get { return Get("AlarmTimeout"); } set { Set("AlarmTimeout", value); } }
        public string Message1 { get { return Get("Message1"); } set { Set("Message1", value); } }
        public string Message2 { get { return Get("Message2"); } set { Set("Message2", value); } }
        public string Message3 { get { return Get("Message3"); } set { Set("Message3", value); } }
        public string ResponderList { get { return Get("ResponderList"); } set { Set("ResponderList", value); } }
        public string Date { get { return Get("Date"); } set { Set("Date", value); } }

        /// <summary>
        /// names of the settings
        /// </summary>
        public string[] GetPropertyNames()
        {
            // Reflection reads the public instance properties; the order they come back in decides
            // which message Error reports first when several settings are invalid.
            List<string> names = new List<string>();
            foreach (PropertyInfo p in GetType().GetProperties())
            {
                // Error has no setter and the indexer is get-only, so this filter leaves only the
                // settings themselves.
                if (p.CanWrite && p.PropertyType == typeof(string))
                    names.Add(p.Name);
            }
            return names.ToArray();
        }

        /// <summary>
        /// Gives null when every setting is valid. Otherwise it gives the first indexer message,
        /// e.g. LogTimerInterval "10" and FtpTimerInterval "abc" give "FtpTimerInterval must be a
        /// whole number".
        /// </summary>
        public string Error
        {
            get
            {
                foreach (string name in GetPropertyNames())
                {
                    // The indexer is called a second time to return the message; it only rereads
                    // the dictionary, so both calls agree.
                    if (this[name] != null)
                        return this[name];
                }
                return null;
            }
        }

        /// <summary>
        /// the intervals (seconds) and the alarm timeout are whole numbers, the others are free text
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                // Only the three numeric settings have a case; any other name, including an
                // unknown one, falls through to null.
                switch (columnName)
                {
                    case "LogTimerInterval":
                    case "FtpTimerInterval":
                    case "AlarmTimeout":
                        uint number;
                        string value = Get(columnName);
                        // An empty value is accepted as not set. uint.TryParse rejects "-5",
                        // "1.5", "10s" and anything above 4294967295, each of which produces the
                        // message.
                        if (value.Length > 0 && !uint.TryParse(value, out number))
                            return columnName + " must be a whole number";
                        break;
                }
                return null;
            }
        }
    }
}
