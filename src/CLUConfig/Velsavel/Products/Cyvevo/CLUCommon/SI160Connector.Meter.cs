using System;
using System.Collections.Generic;
using Velsavel.Core;
using Velsavel.Diagnostics.Core;
using Velsavel.Core.Logging;
using System.Xml;

namespace Velsavel.Products.Cyvevo.CLUCommon
{
	public partial class SI160Connector : IProductConnector
	{
		/// <summary>
        /// This connector frame does not use velsavel stream
        /// processing and stream handling. The 160 reading process is
        /// largely a simple stimulus and buffer - read - response 
        /// command/response process. This decision makes the connector
        /// much less complicated than the 600 / 300 series connectors.
		/// </summary>
		
		private SI160Settings _settings;
        private ProductConnectionInfo _connection;
        private ISI160Connection _comms;

		// the length of the forensic data is detemined by the meter MODEL, currently its ether 500 or 600
		private int forensicdatalength;
		private int forensicdataheaderlength;
		private int lastPercent;

        #region IProductConnector Members

        public void Initialise( object configObject )
        {
            SI160Settings newSettings = configObject as SI160Settings;
            if( null == newSettings )
                throw new ProductConnectorException( this, "Failed to Initialise with config object " + configObject + ".  Required config object of type " + typeof( SI160Settings ).Name );

            _settings = newSettings as SI160Settings;

            // No connection yet
            _comms = null;

            XmlNodeList dataNodes;
            string modelName;

            // load the model name
            dataNodes = configObject.GetType().GetProperty("XmlConfigs").GetValue(configObject, new object[] { }) as XmlNodeList;
            // Expects the config object to expose an XmlConfigs property whose first node carries
            // a model attribute; quotes are stripped before the name is matched below.
            modelName = dataNodes[0].Attributes["model"].InnerText.Replace("\"", "");
         

            // load the meters forensic data line length
            switch (modelName)
            {
                case "SI500":
                    forensicdatalength = 500;
                    forensicdataheaderlength = 36;
                    break;
                case "SI600":
                    forensicdatalength = 600;
                    forensicdataheaderlength = 186;
                    break;
                // Any model other than SI500 falls back to the SI600 sizes.
                default:
                    forensicdatalength = 600;
                    forensicdataheaderlength = 186;
                    break;
            }
        }

        public void Connect( ProductConnectionInfo connection )
        {
            _connection = connection;

            // attempt to create a comms channel to the product
            _comms = ProductConnectorFactory.GetDataConnection(typeof(ISI160Connection),connection ) as ISI160Connection;

            // CONNECTING is raised even when the factory result is not an ISI160Connection and
            // _comms stays null.
            if (ConnectionChange != null)
                ConnectionChange(this, new ProductConnectorState(E_STATE.CONNECTING,null));
        }

        public void Disconnect()
        {
            if (_comms != null)
            {
                _comms.Close();
                // Clearing the channel makes later reads return early, with false or null, until
                // Connect is called again.
                _comms = null;
            }

            if (ConnectionChange != null)
					ConnectionChange(this, new ProductConnectorState(E_STATE.DISCONNECTING, null));
        }

        public void CancelOperation()
        {
            if (_comms != null)
            {
                _comms.Cancel();
            }
        }

        public ProductConnectionInfo Connection()
        { 
            return _connection;
        }

		public void GetSamples()
		{
			// With no channel, this returns without raising REQUESTING_SAMPLES.
			if (_comms == null)
				return;

			if (ConnectionChange != null)
				ConnectionChange(this, new ProductConnectorState(E_STATE.REQUESTING_SAMPLES, null));

			_comms.GetSamples();
		}

		/// <summary>
		/// Sends a 'switch to windows serial' to the meter. After it has completed, it reconnects (currently) via a Bluetooth channel.
		/// </summary>
		public void SetMode()
		{
			// Only SetMode takes this lock, so concurrent SetMode calls on one instance run one at
			// a time.
			lock (this)
			{
				if (this._comms == null)
					return;

				if (ConnectionChange != null)
					ConnectionChange(this, new ProductConnectorState(E_STATE.SETTING_MODE, null));

				_comms.SetMode();
			}
		}

		/// <summary>
		/// This method is generic - generic data is the serial number, model, datetime, firmware version
		/// </summary>
		/// <returns></returns>
		public ProductGenericData GetMeterGenericData()
		{
			if (_comms == null)
				return null;
			// A firmware string of two or more characters gets a dot before its last two, e.g.
			// "123" becomes "1.23"; shorter strings are left as they are.
			var meterGenericData = _comms.GetMeterGenericData();

			// resize the data to make it more legible:
			if (meterGenericData.FirmwareVersion.Length >= 2)
				meterGenericData.FirmwareVersion = meterGenericData.FirmwareVersion.Insert(meterGenericData.FirmwareVersion.Length - 2, ".");

			return meterGenericData;
		}

		public bool ReadStationData(string outputFile)
		{
			if (_comms == null)
				return false;

			if (ConnectionChange != null)
				ConnectionChange(this, new ProductConnectorState(E_STATE.DOWNLOADING, null));
			
			// attempt to read the Model SI-600 station data
            List<string> lines = _comms.ReadStationData(this.forensicdatalength + this.forensicdataheaderlength);
			foreach(string s in lines)
			{
				// Every line must be exactly data plus header long, e.g. 600 + 186 = 786 for SI600
				// and 500 + 36 = 536 for SI500. One wrong-length line aborts the whole read before
				// translation, so no output is written.
				if(s.Length != forensicdatalength + forensicdataheaderlength)
					{
						// give up if any forensic data
						// is not the required length
                        if (this.statusEvent != null)
                            this.statusEvent.Invoke(this, new ProductConnectorState(E_STATE.SAVING, new SI160Event("The meter has returned bad data", READ_PROGRESS.FAILED)));
						return false;
					}
			}

			// convert the data to 601 type and dump it
            if(SI160ForensicTranslation.Translate(_comms.MeterGenericData, lines, this.forensicdatalength, this.forensicdataheaderlength, outputFile, true) <= 0)
			{
                if (this.statusEvent != null)
                    this.statusEvent.Invoke(this, new ProductConnectorState(E_STATE.SAVING, new SI160Event("Processing the meter data failed", READ_PROGRESS.FAILED)));
				return false;
			}

			// success
			return true;
		}

		public void Cancel()
		{
		}

        #endregion

		#region EventsAndInternals

		public event ProductConnectorEvent ConnectionChange;
		private ProductConnectorEvent statusEvent;
		#endregion
	}
}
