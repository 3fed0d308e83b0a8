/*
 * Talks to an SI.160 logger over a serial command line. Each operation gets or rebuilds a cached
 * connection, opens the port, confirms the device by sending "#DE" and looking for "SI.160" in the
 * reply, runs its commands, then closes the port. Configuration values move between the device and
 * the shared _settings object as plain text, one "config get" or "config set" command per field.
 * Log download either writes the "log print" text straight to a file, or pulls a hex dump of the
 * device memory and scans it for two record layouts, writing each to its own CSV. Progress and
 * errors reach the caller through the e delegate, and a data-received callback turns the growing
 * dump into a percentage.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.IO;
using System.Net.Sockets;
using System.Globalization;

using Velsavel.Data;
using Velsavel.Data.Types;
using Velsavel.Data.Aquaflex;
using Velsavel.Data.Formatting;

namespace Velsavel.Products.Cyvevo.CLUCommon
{
    public partial class SI160Connector : IProductConnector
    {
        /// <summary>
        /// Shared store for every configuration value. _loadConfig fills it from device replies and
        /// _saveConfig sends its values back, all as strings exactly as the device returned them
        /// after newline stripping. Its UID also forms part of every sensor Uid built by the log
        /// parsers.
        /// </summary>
        SI160Settings _settings = new SI160Settings();
        /// <summary>
        /// Copy of the connection details the cached _comms was built from. _GetComms compares
        /// incoming details with it to decide whether the connection must be replaced.
        /// </summary>
        ProductConnectionInfo _connection;
        /// <summary>
        /// Cached connection reused across calls. It stays null until a serial connection is
        /// created, and is reset to null when the connection details change.
        /// </summary>
        ISI160Connection _comms;
        /// <summary>
        /// Progress and error callback, called with a task type, an event type and either a message
        /// or a percentage. Every use in this class checks it for null first.
        /// </summary>
        ProductConnectorEvent e;

        /// <summary>
        /// Removes trailing CR LF pairs from a device reply, one pair per loop pass, so
        /// "value\r\n\r\n" becomes "value". Replies of two characters or fewer are returned
        /// unchanged.
        /// </summary>
        private string StripResponseNewlines(string response)
        {
            string result = response;
            if (result.Length > 2)
            {
                int pos = 0;
                // Searching from Length - 2 can only match a pair sitting at the very end. The
                // loop stops once the reply no longer ends in CR LF or drops below two characters;
                // that length check also keeps the IndexOf start index from going negative.
                while (result.Length >= 2 && pos >= 0)
                {
                    //See if the response ends with a newline
                    pos = result.IndexOf("\r\n", result.Length - 2);
                    if (pos >= 0)
                    {
                        result = result.Substring(0, result.Length - 2);
                    }
                }
                pos = result.IndexOf("\r\n");
                if (pos >= 0)
                {
                    result = result.Substring(2, result.Length - 2);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the cached connection, rebuilding it when the method or the connection
        /// information differs from the last call, and closing the old connection's port before
        /// dropping it. Only ProductConnectionMethod.Serial produces a connection. Any other method
        /// leaves the result null, and the callers in this class treat null as failure and return
        /// false.
        /// </summary>
        private ISI160Connection _GetComms(ProductConnectionInfo ConInfo)
        {
            if(_connection == null || (_connection != null && (_connection.ConnectionMethod != ConInfo.ConnectionMethod || _connection.ConnectionInformation != ConInfo.ConnectionInformation)))
            {
                // The cache keeps its own ProductConnectionInfo built from the two values, not a
                // reference to the caller's object.
                _connection = new ProductConnectionInfo(ConInfo.ConnectionMethod, ConInfo.ConnectionInformation);
                if(_comms != null)
                {
                    _comms.ClosePort();
                    _comms = null;
                }
            }
            // Reached both on first use and after the block above discarded a stale connection.
            if(_comms == null)
            {
                ProductConnectionMethod CommsType = _connection.ConnectionMethod;
                if (CommsType == ProductConnectionMethod.Serial)
                {
                    var I = new SI160ConnectionSerial(_connection);
                    _comms = I;
                }
            }
            return _comms;
        }

        /// <summary>
        /// Identity probe that returns true only when the port opens and the "#DE" reply contains
        /// "SI.160". The port is closed again afterwards, so each later operation opens its own
        /// session. A port that fails to open leaves nothing to close and gives false.
        /// </summary>
        private bool _CheckConnected(ProductConnectionInfo ConInfo)
        {
            bool result = false;
            var comms = _GetComms(ConInfo);
            if (comms != null)
            {
                if (comms.OpenPort())
                {
                    string strresult = string.Empty;
                    strresult = comms.SendCommand("#DE");
                    if (strresult.Contains("SI.160"))
                    {
                        result = true;
                    }
                    comms.ClosePort();
                }
            }
            return result;
        }

        /// <summary>
        /// Reads every configuration field from the device into _settings with one "config get
        /// &lt;key&gt;" command each, and finally reads the device clock with "date". Fields are
        /// assigned as replies arrive, so an exception part way through leaves _settings partly
        /// updated.
        /// </summary>
        private bool _loadConfig(ProductConnectionInfo ConInfo)
        {
            bool result = false;
            var comms = _GetComms(ConInfo);
            if (comms != null)
            {
                if (comms.OpenPort())
                {
                    string strresult = string.Empty;
                    strresult = comms.SendCommand("#DE");
                    // Nothing is read unless the device identifies itself. Any other reply returns
                    // false with _settings untouched.
                    if (strresult.Contains("SI.160"))
                    {
                        // Each reply is stored as text after StripResponseNewlines. Nothing is
                        // parsed or range-checked here, so numeric fields such as scales and
                        // intervals stay in whatever format the device prints.
                        strresult = comms.SendCommand("config get serial");
                        _settings.Serial = StripResponseNewlines(strresult);

                        strresult = comms.SendCommand("config get ch1type");
                        _settings.InputConfigCh1 = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get ch2type");
                        _settings.InputConfigCh2 = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get ch3type");
                        _settings.InputConfigCh3 = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get ch4type");
                        _settings.InputConfigCh4 = StripResponseNewlines(strresult);

                        strresult = comms.SendCommand("config get aquaflex1");
                        _settings.Aquaflex1Config = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get aquaflex2");
                        _settings.Aquaflex2Config = StripResponseNewlines(strresult);

                        // Input names
                        strresult = comms.SendCommand("config get ch1name");
                        _settings.InputNameCh1 = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get ch2name");
                        _settings.InputNameCh2 = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get ch3name");
                        _settings.InputNameCh3 = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get ch4name");
                        _settings.InputNameCh4 = StripResponseNewlines(strresult);

                        strresult = comms.SendCommand("config get aquaflex1name");
                        _settings.Aquaflex1Name = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get aquaflex2name");
                        _settings.Aquaflex2Name = StripResponseNewlines(strresult);

                        // Input scales
                        strresult = comms.SendCommand("config get ch1scale");
                        _settings.InputScaleCh1 = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get ch2scale");
                        _settings.InputScaleCh2 = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get ch3scale");
                        _settings.InputScaleCh3 = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get ch4scale");
                        _settings.InputScaleCh4 = StripResponseNewlines(strresult);

                        // Battery and logging
                        strresult = comms.SendCommand("config get battlimit");
                        _settings.BatteryThreshold = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get loginterval");
                        _settings.LogTimerInterval = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get systemflags");
                        _settings.SystemFlags = StripResponseNewlines(strresult);

                        // FTP upload
                        strresult = comms.SendCommand("config get ftpinterval");
                        _settings.FtpTimerInterval = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get ftpaddress");
                        _settings.FtpAddress = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get ftpuser");
                        _settings.FtpUser = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get ftppass");
                        _settings.FtpPassword = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get ftpfolder");
                        _settings.FtpFolder = StripResponseNewlines(strresult);

                        // Unit identification for online services
                        strresult = comms.SendCommand("config get sitename");
                        _settings.SiteName = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get siteidentifier");
                        _settings.SiteIdentifier = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get companyname");
                        _settings.CompanyName = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get uid");
                        _settings.UID = StripResponseNewlines(strresult);

                        // HTTP server settings
                        strresult = comms.SendCommand("config get httpaddress");
                        _settings.HttpAddress = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get httptoken");
                        _settings.HttpToken = StripResponseNewlines(strresult);

                        strresult = comms.SendCommand("config get networkapn");
                        _settings.NetworkApn = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get networkuser");
                        _settings.NetworkUser = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get networkpass");
                        _settings.NetworkPassword = StripResponseNewlines(strresult);

                        // Local alarm settings
                        strresult = comms.SendCommand("config get alarmtimeout");
                        _settings.AlarmTimeout = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get message1");
                        _settings.Message1 = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get message2");
                        _settings.Message2 = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get message3");
                        _settings.Message3 = StripResponseNewlines(strresult);
                        strresult = comms.SendCommand("config get responderlist");
                        _settings.ResponderList = StripResponseNewlines(strresult);

                        // "date" with no argument reads the device clock. _saveConfig sends the
                        // same command after setting the clock, to read the new value back.
                        strresult = comms.SendCommand("date");
                        _settings.Date = StripResponseNewlines(strresult);

                        result = true;
                    }
                    comms.ClosePort();
                }
            }
            return result;
        }

        /// <summary>
        /// Writes every field in _settings to the device as "config set &lt;key&gt; &lt;value&gt;",
        /// then sends "config save", then sets and reads back the device clock. Replies to the set
        /// commands are not checked, so true means the device identified itself and all commands
        /// were sent, not that each value was accepted. Serial and Date are read by _loadConfig but
        /// are not sent here.
        /// </summary>
        private bool _saveConfig(ProductConnectionInfo ConInfo)
        {
            bool result = false;
            var comms = _GetComms(ConInfo);
            if (comms != null)
            {
                if (comms.OpenPort())
                {
                    string strresult = string.Empty;
                    strresult = comms.SendCommand("#DE");
                    if (strresult.Contains("SI.160"))
                    {
                        // Each value is appended after a single space with no quoting or escaping,
                        // so a value containing spaces reaches the device exactly as stored. An
                        // empty or null value sends the key followed by a trailing space.
                        strresult = "config set ch1type " + _settings.InputConfigCh1;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set ch2type " + _settings.InputConfigCh2;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set ch3type " + _settings.InputConfigCh3;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set ch4type " + _settings.InputConfigCh4;
                        strresult = comms.SendCommand(strresult);

                        strresult = "config set aquaflex1 " + _settings.Aquaflex1Config;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set aquaflex2 " + _settings.Aquaflex2Config;
                        strresult = comms.SendCommand(strresult);

                        // Input names
                        strresult = "config set ch1name " + _settings.InputNameCh1;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set ch2name " + _settings.InputNameCh2;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set ch3name " + _settings.InputNameCh3;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set ch4name " + _settings.InputNameCh4;
                        strresult = comms.SendCommand(strresult);

                        strresult = "config set aquaflex1name " + _settings.Aquaflex1Name;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set aquaflex2name " + _settings.Aquaflex2Name;
                        strresult = comms.SendCommand(strresult);

                        // Input scales
                        strresult = "config set ch1scale " + _settings.InputScaleCh1;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set ch2scale " + _settings.InputScaleCh2;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set ch3scale " + _settings.InputScaleCh3;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set ch4scale " + _settings.InputScaleCh4;
                        strresult = comms.SendCommand(strresult);

                        // Battery and logging
                        strresult = "config set battlimit " + _settings.BatteryThreshold;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set loginterval " + _settings.LogTimerInterval;
                        strresult = comms.SendCommand(strresult);

                        // FTP upload
                        strresult = "config set ftpinterval " + _settings.FtpTimerInterval;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set ftpaddress " + _settings.FtpAddress;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set ftpuser " + _settings.FtpUser;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set ftppass " + _settings.FtpPassword;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set ftpfolder " + _settings.FtpFolder;
                        strresult = comms.SendCommand(strresult);

                        // Unit identification for online services
                        strresult = "config set sitename " + _settings.SiteName;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set siteidentifier " + _settings.SiteIdentifier;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set companyname " + _settings.CompanyName;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set uid " + _settings.UID;
                        strresult = comms.SendCommand(strresult);

                        // HTTP server settings
                        strresult = "config set httpaddress " + _settings.HttpAddress;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set httptoken " + _settings.HttpToken;
                        strresult = comms.SendCommand(strresult);

                        // System flags
                        strresult = "config set systemflags " + _settings.SystemFlags;
                        strresult = comms.SendCommand(strresult);

                        strresult = "config set networkapn " + _settings.NetworkApn;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set networkuser " + _settings.NetworkUser;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set networkpass " + _settings.NetworkPassword;
                        strresult = comms.SendCommand(strresult);

                        // Local alarm settings
                        strresult = "config set alarmtimeout " + _settings.AlarmTimeout;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set message1 " + _settings.Message1;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set message2 " + _settings.Message2;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set message3 " + _settings.Message3;
                        strresult = comms.SendCommand(strresult);
                        strresult = "config set responderlist " + _settings.ResponderList;
                        strresult = comms.SendCommand(strresult);

                        // "config save" comes after all the set commands, so it covers every value
                        // sent above; the clock commands follow it.
                        strresult = "config save";
                        strresult = comms.SendCommand(strresult);

                        // The device clock is set from local time, with one hour removed while
                        // daylight saving is in effect, so the device receives standard local
                        // time. For example, 15:07 during daylight saving is sent with hour 14 and
                        // minute 07. The format has no separators: two-digit month, day, hour and
                        // minute, then the four-digit year.
                        var now = DateTime.Now;
                        if (now.IsDaylightSavingTime())
                        {
                            now = now.AddHours(-1);
                        }
                        strresult = "date " + now.ToString("MMddHHmmyyyy");
                        strresult = comms.SendCommand(strresult);

                        // Reading the clock back after setting it leaves _settings.Date holding
                        // the device's own view of the new time.
                        strresult = comms.SendCommand("date");
                        _settings.Date = StripResponseNewlines(strresult);

                        result = true;
                    }
                    comms.ClosePort();
                }
            }
            return result;
        }

        /// <summary>
        /// Sends "log print" and writes the reply, with leading and trailing CR and LF removed, to
        /// filename as plain text. The text is not parsed or reformatted. Unlike the other
        /// operations, this one does not send the "#DE" identity check. A StreamWriter opened on a
        /// path replaces any existing file there.
        /// </summary>
        private bool _saveLogsToCSV(ProductConnectionInfo ConInfo, string filename)
        {
            bool result = false;
            var comms = _GetComms(ConInfo);
            if (comms != null)
            {
                if (comms.OpenPort())
                {
                    string strresult = string.Empty;

                    strresult = comms.SendCommand("log print");

                    string data = strresult.Trim('\r', '\n');

                    StreamWriter sw = new StreamWriter(filename);
                    sw.Write(data);
                    sw.Close();
                    sw.Dispose();
                    comms.ClosePort();
                }
            }
            return result;
        }
        /// <summary>
        /// State shared by forensiccomms_OnDataReceived across the callbacks of one "eeprom dump":
        /// the byte count announced by the device, the character offset where hex data begins, and
        /// the last percentage reported.
        /// </summary>
        private int forensicdatalength, forensicdataheaderlength;
        private int lastPercent;
        /// <summary>
        /// Downloads the device memory as hex text with "eeprom dump", converts it to bytes, and
        /// runs two independent scans over it. The first looks for fixed 32-byte volume records and
        /// writes them to &lt;name&gt;_v2.csv. The second looks for a header pointing at a log
        /// region, decodes that region with _forensicVersion3EEPROM and writes &lt;name&gt;_v3.csv.
        /// The v2 file needs at least one accepted record and the v3 file a header whose region
        /// fits, so a caller may get one file, both or neither.
        /// </summary>
        private bool _forensicSaveLogsToCSV(ProductConnectionInfo ConInfo, string filename)
        {
            bool result = false;
            string v2FileName = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + "_v2.csv");
            string v3FileName = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + "_v3.csv");

            var comms = _GetComms(ConInfo);
            if (comms != null)
            {
                if (comms.OpenPort())
                {
                    // The progress handler is attached before the dump command so it sees data as
                    // it arrives, and it is detached after processing. Removing a freshly created
                    // delegate works because delegates with the same target and method compare
                    // equal.
                    comms.OnDataReceived += new SI160DataReceived(forensiccomms_OnDataReceived);
                    string resultstr = string.Empty;
                    byte[] resultdata=null;
                    resultstr = comms.SendCommand("eeprom dump");
                    // After empty lines are removed, a single line is taken as the whole hex dump;
                    // with four lines, only the fourth is used. Any other line count leaves
                    // resultdata null and leads to the error event below.
                    string[] lines = resultstr.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    if(lines.Length == 1)
                    {
                        resultdata = strToByteArray(lines[0]);
                    }
                    else if(lines.Length==4)
                    {
                        resultdata = strToByteArray(lines[3]);
                    }

                    if (resultdata != null && resultdata.Length > 0)
                    {
                        if(e != null)
                        {
                            e(ProductConnectorTaskType.DownloadData, ProductConnectorEventType.Progress, "Processing data, scanning for v2 data");
                        }

                        int v2Entries = 0;

                        // One CSVExport collects every v2 row. Each accepted record adds four
                        // profile-and-reading pairs, one per channel.
                        CSVExport export = new CSVExport();

                        byte type;
                        ushort size;
                        int timestamp;
                        // The timestamp window runs from a fixed lower bound in the code up to the
                        // current time, both in whole seconds since the Unix epoch. Any candidate
                        // record outside it is rejected.
                        int mints = (int)(new DateTime(2010, 01, 01) - new DateTime(1970, 01, 01)).TotalSeconds;
                        int maxts = (int)(DateTime.Now - new DateTime(1970, 01, 01)).TotalSeconds;
                        // Every byte offset with at least 33 bytes remaining is read as a
                        // candidate. The fields are little-endian: the type at byte 0, a 16-bit
                        // size at bytes 2-3 and a 32-bit timestamp at bytes 4-7.
                        for(int x=0; x<resultdata.Length; x++)
                        {
                            if(resultdata.Length-x>32)
                            {
                                type = resultdata[x+0];
                                size = (ushort)(resultdata[x + 3] << 8 | resultdata[x + 2]);
                                timestamp = resultdata[x + 7] << 24 | resultdata[x + 6] << 16 | resultdata[x + 5] << 8 | resultdata[x + 4];
                                // A record is accepted only if every check holds: the offset is
                                // above 544 and a multiple of 16, the type is zero, the size is
                                // between 1 and 23999, and the timestamp falls inside the window.
                                // For example, offset 560 (0x230) is aligned, and bytes 00 ?? 10
                                // 00 there give type 0 and size 16, so it passes if its timestamp
                                // fits.
                                if(x>544 && (x&0xF)==0 && type==0x00 && size>0 && size<24000 && timestamp>mints && timestamp<maxts)
                                {
                                    byte[] entry = CopyArray(resultdata, x, 32);
                                    ushort cha, chb, chc, chd;
                                    // The four channel counters are 16-bit little-endian values at
                                    // bytes 8-15, and each is multiplied by 1000 before export.
                                    // Bytes E8 03 at 8-9 give 1000, exported as 1,000,000 for
                                    // VolumeA.
                                    cha = (ushort)(entry[9] << 8 | entry[8]);
                                    chb = (ushort)(entry[11] << 8 | entry[10]);
                                    chc = (ushort)(entry[13] << 8 | entry[12]);
                                    chd = (ushort)(entry[15] << 8 | entry[14]);

                                    // Sensor Uids are "160", then the UID read from the device,
                                    // then the sensor type as a number padded to two digits,
                                    // matching the Uid scheme of the v3 parser. _settings.UID
                                    // should be loaded before this runs, or every Uid is built
                                    // from whatever value it currently holds.
                                    string uid = "160" + _settings.UID;
                                    export.AddSensorAndData(new SensorProfile
                                    {
                                        Type = typeof(VolumeData).FullName,
                                        Uid = uid + ((int)AquaflexDatabaseSensorType.VolumeA).ToString("D2")
                                    },
                                    new VolumeData { DataDateStamp = timestamp, Value = (double)(cha) * 1000 }
                                    );
                                    export.AddSensorAndData(new SensorProfile
                                    {
                                        Type = typeof(VolumeData).FullName,
                                        Uid = uid + ((int)AquaflexDatabaseSensorType.VolumeB).ToString("D2")
                                    },
                                    new VolumeData { DataDateStamp = timestamp, Value = (double)(chb) * 1000 }
                                    );
                                    export.AddSensorAndData(new SensorProfile
                                    {
                                        Type = typeof(VolumeData).FullName,
                                        Uid = uid + ((int)AquaflexDatabaseSensorType.VolumeC).ToString("D2")
                                    },
                                    new VolumeData { DataDateStamp = timestamp, Value = (double)(chc) * 1000 }
                                    );
                                    export.AddSensorAndData(new SensorProfile
                                    {
                                        Type = typeof(VolumeData).FullName,
                                        Uid = uid + ((int)AquaflexDatabaseSensorType.TotalVolume).ToString("D2")
                                    },
                                    new VolumeData { DataDateStamp = timestamp, Value = (double)(chd) * 1000 }
                                    );

                                    v2Entries++;
                                }
                            }
                        }

                        // Nothing is written for the v2 layout when no record passed the checks.
                        if(v2Entries>0)
                        {
                            export.SaveToFile(v2FileName);
                        }
                        

                        if(e != null)
                        {
                            e(ProductConnectorTaskType.DownloadData, ProductConnectorEventType.Progress, "Processing data, scanning for v3 data");
                        }

                        // In the second scan, a header is the bytes C0 00 00 followed by a length
                        // byte of at least 0x40, with at least 13 bytes remaining. The 12 header
                        // bytes are skipped, and the next rtclen bytes form a descriptor chunk.
                        for (int x = 0; x < resultdata.Length; x++)
                        {
                            if (resultdata.Length - x > 12 && resultdata[x+0] == 0xC0 && resultdata[x+1] == 0x00 && resultdata[x+2] == 0x00 && resultdata[x+3] >= 0x40)
                            {
                                // Bytes 1 and 2 must be zero to get here, so the 24-bit big-endian
                                // length equals the fourth byte alone, which puts rtclen between
                                // 0x40 and 0xFF.
                                int rtclen = (resultdata[x + 1] << 16 | resultdata[x + 2] << 8 | resultdata[x + 3]);

                                if(rtclen >= 0x40 && resultdata.Length - (x + 12) >= rtclen)
                                {
                                    int chunkstart = x + 12;

                                    byte[] chunk = CopyArray(resultdata, chunkstart, rtclen);

                                    // Descriptor fields: an 8-byte product identifier at 0,
                                    // version text read from 8, serial text read from 16, then the
                                    // little-endian 32-bit offset and length of the log region at
                                    // 32 and 36. ByteArrayTostr ends each text field at its first
                                    // zero byte.
                                    byte[] productIdentifier = CopyArray(chunk, 0, 8);
                                    byte[] productVersion = CopyArray(chunk, 8, 16);
                                    byte[] productSerial = CopyArray(chunk, 16, 16);
                                    byte[] productEEPROMOffsetArray = CopyArray(chunk, 32, 4);
                                    byte[] productEEPROMLengthArray = CopyArray(chunk, 36, 4);

                                    string product = ByteArrayTostr(productIdentifier, true);
                                    string productver = ByteArrayTostr(productVersion, true);
                                    string serial = ByteArrayTostr(productSerial, true);
                                    int productEEPROMOffset = productEEPROMOffsetArray[3] << 24 | productEEPROMOffsetArray[2]  << 16 | productEEPROMOffsetArray[1] << 8 | productEEPROMOffsetArray[0];
                                    int productEEPROMLength = productEEPROMLengthArray[3] << 24 | productEEPROMLengthArray[2]  << 16 | productEEPROMLengthArray[1] << 8 | productEEPROMLengthArray[0];

                                    if(e != null)
                                    {
                                        e(ProductConnectorTaskType.DownloadData, ProductConnectorEventType.Progress, string.Format("Found product {0} version {1} format, processing serial {2}...", product, productver, serial));
                                    }
                                    // The region is used only if it lies wholly inside the dump;
                                    // otherwise the scan moves on to look for another header. The
                                    // first header whose region fits is decoded and saved, and the
                                    // break ends the scan there, so at most one v3 file is
                                    // written.
                                    if (productEEPROMOffset >= 0 && productEEPROMLength >= 0 &&
                                        productEEPROMOffset < resultdata.Length &&
                                        productEEPROMLength < resultdata.Length - productEEPROMOffset)
                                    {
                                        byte[] productEEPROM = CopyArray(resultdata, productEEPROMOffset, productEEPROMLength);

                                        // The decoded export is saved whether or not any block in
                                        // the region matched.
                                        CSVExport ex = _forensicVersion3EEPROM(productEEPROM);
                                        ex.SaveToFile(v3FileName);
                                        break;
                                    }

                                }
                            }
                        }


                    }
                    else
                    {
                        // Reached when no usable hex line came back or it converted to zero bytes.
                        if (e != null)
                        {
                            e(ProductConnectorTaskType.DownloadData, ProductConnectorEventType.Error, "Error downloading data.");
                        }
                    }

                    comms.OnDataReceived -= new SI160DataReceived(forensiccomms_OnDataReceived);
                    comms.ClosePort();
                }
            }
            return result;
        }

        private void _forensicVersion2EEPROM(byte[] logmem)
        {
            
        }
        /// <summary>
        /// Walks a log region block by block and returns a CSVExport holding one row per recognised
        /// record. A block starts with the marker byte 0x42, a 24-bit big-endian block length
        /// counted from the marker, and a 32-bit little-endian timestamp in Unix seconds; its
        /// records fill the rest of the block. Any byte that doesn't start a valid block is skipped
        /// one at a time, so the scan picks up again at the next valid block after unreadable
        /// bytes.
        /// </summary>
        private CSVExport _forensicVersion3EEPROM(byte[] logmem)
        {
            int offset = 0;

            List<ISensorData> data = new List<ISensorData>();

            CSVExport export = new CSVExport();

            while(offset < logmem.Length)
            {
                // At least nine bytes must remain before the header is read. The block is then
                // taken only if its length is from 1 to 1023 and fits within the buffer.
                if(logmem[offset] == 0x42 && logmem.Length - offset > 8)
                {
                    int blocklen = (logmem[offset +1] << 16 | logmem[offset + 2] << 8 | logmem[offset + 3]);
                    int timestamp = (logmem[offset + 4] | logmem[offset + 5] << 8 | logmem[offset + 6] << 16 | logmem[offset + 7] << 24);

                    if (blocklen > 0 && blocklen<1024 && logmem.Length - offset >= blocklen)
                    {
                        DateTime ts = new DateTime(1970, 1, 1).AddSeconds(timestamp);

                        int datastart = offset + 8;
                        while (datastart < offset + blocklen)
                        {
                            // Each record starts with a big-endian 16-bit word whose low byte is
                            // the sensor id and whose top six bits hold the payload length; 2 is
                            // added to count the word itself. For bytes 10 05 the word is 0x1005,
                            // the id is 5 and the length is (4 & 0x3F) + 2 = 6, a two-byte header
                            // plus four payload bytes. Adding 2 also keeps datastart moving
                            // forward on every pass.
                            int iddata = logmem[datastart+0] << 8 | logmem[datastart + 1];
                            int sensorid = iddata & 0xFF;
                            int sensorlen = ((iddata >> 10) & 0x3F) + 2;

                            // The Uid is "160" plus the device UID plus the sensor id padded to
                            // two digits. Ids above 99 give three digits.
                            string uid = "160" + _settings.UID + sensorid.ToString("D2");
                            // The raw id is cast straight to the enum, so an id with no matching
                            // member falls to the default case and is skipped using its length.
                            AquaflexDatabaseSensorType sensorft = (AquaflexDatabaseSensorType)sensorid;
                            ISensorData t = null;

                            switch (sensorft)
                            {
                                #region Aquaflex
                                case AquaflexDatabaseSensorType.AquaflexA:
                                    {
                                        AquaflexData aq = new AquaflexData();
                                        aq.DataDateStamp = timestamp;
                                        // Temperature and moisture are 16-bit little-endian
                                        // payload values scaled by 1/10 and 1/100. Bytes FA 00
                                        // give 25.0, and bytes 10 27 give 100.0.
                                        aq.Temperature = ((logmem[datastart + 2] & 0xFF | logmem[datastart + 3] << 8 & 0xFF00) / 10.0);
                                        aq.Moisture = ((logmem[datastart + 4] & 0xFF | logmem[datastart + 5] << 8 & 0xFF00) / 100.0);
                                        t = aq;
                                        export.AddSensorAndData(
                                        new SensorProfile
                                        {
                                            Type = typeof(AquaflexData).FullName,
                                            Uid = uid,
                                            Name = _settings.SiteName
                                        },
                                        (ISensorData)aq);
                                    }
                                    break;
                                #endregion
                                #region Volume Data
                                case AquaflexDatabaseSensorType.VolumeA:
                                case AquaflexDatabaseSensorType.VolumeB:
                                case AquaflexDatabaseSensorType.VolumeC:
                                case AquaflexDatabaseSensorType.TotalVolume:
                                    {
                                        VolumeData vol = new VolumeData();
                                        vol.DataDateStamp = timestamp;
                                        // Volume is a 32-bit little-endian count stored as is.
                                        // Unlike the v2 scan, it is not multiplied by 1000.
                                        vol.Value = (double)(logmem[datastart + 2] | logmem[datastart + 3] << 8 | logmem[datastart + 4] << 16 | logmem[datastart + 5] << 24);
                                        t = vol;
                                        export.AddSensorAndData(
                                        new SensorProfile
                                        {
                                            Type = typeof(VolumeData).FullName,
                                            Uid = uid,
                                            Name = _settings.SiteName
                                        },
                                        (ISensorData)vol);
                                    }
                                    break;
                                #endregion
                                #region Digital State Data
                                case AquaflexDatabaseSensorType.DigitalStatusA1:
                                case AquaflexDatabaseSensorType.DigitalStatusA2:
                                case AquaflexDatabaseSensorType.DigitalStatusA3:
                                case AquaflexDatabaseSensorType.DigitalStatusB1:
                                case AquaflexDatabaseSensorType.DigitalStatusB2:
                                case AquaflexDatabaseSensorType.DigitalStatusB3:
                                case AquaflexDatabaseSensorType.DigitalStatusC1:
                                case AquaflexDatabaseSensorType.DigitalStatusC2:
                                    {
                                        DigitalStateData dsd = new DigitalStateData();
                                        dsd.DataDateStamp = timestamp;
                                        // The digital state is the raw 16-bit little-endian
                                        // payload value, with no scaling.
                                        dsd.Value = (double)(logmem[datastart + 2] | logmem[datastart + 3] << 8);
                                        t = dsd;
                                        export.AddSensorAndData(
                                        new SensorProfile
                                        {
                                            Type = typeof(DigitalStateData).FullName,
                                            Uid = uid,
                                            Name = _settings.SiteName
                                        },
                                        (ISensorData)dsd);
                                    }
                                    break;
                                #endregion
                                #region Temperature Data
                                case AquaflexDatabaseSensorType.TemperatureDevice:
                                    {
                                        TemperatureData td = new TemperatureData();
                                        td.DataDateStamp = timestamp;
                                        // Device temperature is exported as the raw 16-bit
                                        // little-endian value, with no scaling applied here.
                                        td.Value = (double)(logmem[datastart + 2] | logmem[datastart + 3] << 8);
                                        t = td;
                                        export.AddSensorAndData(
                                        new SensorProfile
                                        {
                                            Type = typeof(TemperatureData).FullName,
                                            Uid = uid,
                                            Name = _settings.SiteName
                                        },
                                        (ISensorData)td);
                                    }
                                    break;
                                #endregion
                                #region Voltage
                                case AquaflexDatabaseSensorType.SupercapVoltage:
                                    {
                                        VoltageData vd = new VoltageData();
                                        vd.DataDateStamp = timestamp;
                                        // Supercap voltage arrives in millivolts as a 16-bit
                                        // little-endian value and is divided by 1000. Bytes BE 0A
                                        // (2750) give 2.75.
                                        vd.Value = ((logmem[datastart + 2] | logmem[datastart + 3] << 8) / 1000.0);
                                        t = vd;
                                        export.AddSensorAndData(
                                        new SensorProfile
                                        {
                                            Type = typeof(VoltageData).FullName,
                                            Uid = uid,
                                            Name = _settings.SiteName
                                        },
                                        (ISensorData)vd);
                                    } break;
                                #endregion
                                default:
                                    {

                                    }
                                    break;
                            }

                            if (t != null)
                            {
                                data.Add(t);
                            }
                            // Advances by the record's own length whether or not its id was
                            // recognised.
                            datastart += sensorlen;

                        }
                        
                        // blocklen includes the 8-byte header, so this lands on the byte after the
                        // block's last record.
                        offset += blocklen;
                    }
                    else
                    {
                        // A rejected length means step one byte and keep scanning for the next
                        // marker.
                        offset++;
                    }
                }
                else
                {
                    offset++;
                }
            }

            return export;
        }

        /// <summary>
        /// Progress handler for the hex dump. A call with length under 40 resets the state. The
        /// first longer call looks for "SIZE=&lt;n&gt;\r\n" and records n as the expected byte
        /// count, and the position after that CR LF as the start of hex data. Later calls treat
        /// length as the characters received so far and report (length - start) / 2 bytes as a
        /// percentage of n, halving because each byte is two hex characters.
        /// </summary>
        private void forensiccomms_OnDataReceived(object sender, int length, string data)
        {
            if (length < 40)
            {
                forensicdataheaderlength = 0;
                forensicdatalength = 0;
            }
            else
            {
                if (forensicdataheaderlength == 0)
                {
                    int pos = data.IndexOf("SIZE=");
                    int lenpos = 0;
                    if (pos >= 0)
                    {
                        lenpos = data.IndexOf("\r\n", pos);
                        pos += 5;
                    }

                    if (lenpos > 0)
                    {
                        string size = data.Substring(pos, lenpos - pos);
                        // int.Parse throws if the text between "SIZE=" and the CR LF is not a
                        // plain integer.
                        forensicdatalength = int.Parse(size);
                        forensicdataheaderlength = lenpos + 2;
                    }
                    else
                    {
                        // Without a size header, -1 is used as the start and 0x3FFFF as the
                        // expected byte count, so percentages are computed against that fixed
                        // figure.
                        forensicdataheaderlength = -1;
                        forensicdatalength = 0x3FFFF;
                    }
                }
                else
                {
                    // Integer arithmetic throughout. With a 20-character header, SIZE=1000 and
                    // 1020 characters received: (1000 / 2) = 500 bytes, and 100 * 500 / 1000 = 50.
                    int percentcomplete = (100 * ((length - forensicdataheaderlength) / 2)) / forensicdatalength;
                    // An event is raised only when the whole percentage changes, not for every
                    // chunk received.
                    if (percentcomplete != lastPercent)
                    {
                        lastPercent = percentcomplete;
                        if (e != null)
                        {
                            e(ProductConnectorTaskType.DownloadData, ProductConnectorEventType.Progress, lastPercent);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns hex text into bytes two characters at a time, so "0AFF" gives 0x0A, 0xFF. An odd
        /// final character is ignored. A pair that isn't valid hex leaves that byte 0, because
        /// TryParse sets its output to zero on failure.
        /// </summary>
        private byte[] strToByteArray(string str)
        {
            int len = str.Length / 2;
            byte[] result = new byte[len];
            for (int i = 0; i < len; i++)
            {
                string hex = str.Substring(i * 2, 2);
                byte.TryParse(hex, NumberStyles.HexNumber, null, out result[i]);
            }
            return result;
        }
        /// <summary>
        /// Maps each byte to the char with the same code, so only single-byte character codes are
        /// reproduced. With stopatnull the text ends at the first zero byte, which is how the
        /// fixed-width descriptor fields are trimmed.
        /// </summary>
        private string ByteArrayTostr(byte[] source, bool stopatnull = false)
        {
            string result = string.Empty;
            for (int x = 0; x < source.Length; x++)
            {
                if (source[x] == 0 && stopatnull)
                {
                    break;
                }
                else
                {
                    result += (char)source[x];
                }
            }

            return result;
        }
        /// <summary>
        /// Copies length bytes starting at index. A range that runs past the end of source throws
        /// IndexOutOfRangeException, which is why the callers check bounds before copying.
        /// </summary>
        private byte[] CopyArray(byte[] source, int index, int length)
        {
            byte[] output = new byte[length];
            for (int x = 0; x < length; x++)
            {
                output[x] = source[index + x];
            }
            return output;
        }
    }

}
