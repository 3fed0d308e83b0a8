using System.Collections.ObjectModel;
using System.Linq;

using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Velsavel.Products.AquaflexApp.Models
{
	/// <summary>
	/// Model for Connect page
	/// </summary>
	public class ConnectModel : ModelBase
	{
		#region Bound variables

		/// <summary>
		/// May hold any IConnectedItemModel. ActiveLogger only sees it when it is a logger.
		/// </summary>
		IConnectedItemModel activeModel;
		IConnectableDeviceModel connectedDevice;

		/// <summary>
		/// Currently used connections
		/// </summary>
		public ObservableCollection<IConnectedItemModel> ConnectItems { get; private set; }
		/// <summary>
		/// Devices that can be connected to (Currently only used for Bluetooth devices)
		/// </summary>
		public ObservableCollection<ConnectableDevice> ConnectableDevices { get; private set; }

		/// <summary>
		/// The currently selected connection type
		/// </summary>
		public IConnectedItemModel ActiveModel
		{
			get { return activeModel; }
			set
			{
				activeModel = value;
				Notify("ActiveModel");
			}
		}

		/// <summary>
		/// The currently selected connection; but cast as a logger
		/// </summary>
		public ConnectedLoggerModel ActiveLogger
		{
			get
			{
				// Null when nothing is active or the active item is not a ConnectedLoggerModel.
				return activeModel as ConnectedLoggerModel;
			}
		}

		/// <summary>
		/// The currently selected device; eg. a bluetooth device we can see but aren't connected to.
		/// </summary>
		public IConnectableDeviceModel ConnectedDevice
		{
			get { return connectedDevice; }
			set
			{ 
				connectedDevice = value;
				Notify("ConnectedDevice");
			}
		}

		#endregion

		/// <summary>
		/// Connect page model contains a list of avilable connections and a currently selected device or connection
		/// </summary>
		public ConnectModel()
		{
			ConnectItems = new ObservableCollection<IConnectedItemModel>();
			ConnectableDevices = new ObservableCollection<ConnectableDevice>();
		}

		/// <summary>
		/// Finds a connection in the connection list based on IP Address
		/// </summary>
		/// <param name="address">IP Address to locate</param>
		/// <returns>The found connection, or Null</returns>
		public ConnectedLoggerModel FindLoggerModel(string address)
		{
			// The lock only helps against writers that lock ConnectItems too. With duplicate
			// addresses the first in list order wins. No match returns null.
			lock (ConnectItems)
				return this.ConnectItems.OfType<ConnectedLoggerModel>().FirstOrDefault(q => q.Address == address);
		}

		/// <summary>
		/// Finds a sync device based on its IP Address
		/// </summary>
		/// <param name="address">The IP Address to locate</param>
		/// <returns>The found connection, or Null</returns>
		public ConnectedSyncModel FindSyncModel(string address)
		{
			// Exact ordinal match on IPAddress. The first match wins and no match gives null.
			lock (ConnectItems)
				return this.ConnectItems.OfType<ConnectedSyncModel>().FirstOrDefault(q => q.IPAddress == address);
		}
	}
}
