using System;

namespace Velsavel.Products.AquaflexApp.Models
{
	/// <summary>
	/// Arguments for a connection event
	/// </summary>
	public class ConnectedItemEventArgs : EventArgs
	{
		/// <summary>
		/// The status message of the connection event
		/// </summary>
		public string Message { get; set; }
		/// <summary>
		/// If this connection event was successful
		/// </summary>
		public bool Success { get; set; }
	}

	/// <summary>
	/// Model information of a connection; some connections are connectable, some are observable
	/// </summary>
	public class ConnectedItemModel : ModelBase, IConnectedItemModel
	{
		#region Event handling

		/// <summary>
		/// A connection's attempted connect failed.
		/// </summary>
		public event EventHandler<ConnectedItemEventArgs> ConnectFailed;

		/// <summary>
		/// A connection's attempted connect was either cancelled manually or due to a timeout.
		/// </summary>
		public event EventHandler<ConnectedItemEventArgs> ConnectCanceled;

		/// <summary>
		/// A connection has connected successfully and is in its normal working state
		/// </summary>
		public event EventHandler<ConnectedItemEventArgs> ConnectSuccessful;

		/// <summary>
		/// A connection has been disconnected. eg. Bluetooth turned off
		/// </summary>
		public event EventHandler Disconnected;

		#endregion

		#region Bound variables

		/// <summary>
		/// The fields start as an unconnectable, Unavailable item whose status text already matches
		/// that state, since OnStateChanged has not run yet.
		/// </summary>
		bool isConnecting;
		bool isConnected;
		bool isConnectable;
		/// <summary>
		/// 0.2 is only the starting value. Once IsConnectable is set, the button is 1 or 0.1.
		/// </summary>
		double connectButtonTransparency = 0.2;

		string name;

		string status = L10n.Localize("Connect_StatusUnavailable");
		string messages = L10n.Localize("Connect_StatusUnavailable");
		ConnectedItemState connectedItemState = ConnectedItemState.Unavailable;
		DateTime? lastContactTime;

		#endregion

		#region Properties

		/// <summary>
		/// Whether this connection is currently in the process of connecting
		/// </summary>
		public bool IsConnecting
		{
			get { return isConnecting; }
			protected set
			{
				isConnecting = value;
				Notify("IsConnecting");
			}
		}

		/// <summary>
		/// Whether this connection is connected
		/// </summary>
		public bool IsConnected
		{
			get { return isConnected; }
			protected set
			{
				isConnected = value;
				Notify("IsConnected");
			}
		}

		/// <summary>
		/// Whether it is possible to connect to this. This may be false if the connection is 
		/// already connected.
		/// </summary>
		public bool IsConnectable
		{
			get { return isConnectable; }
			set
			{
				isConnectable = value;
				Notify("IsConnectable");

				// Fully opaque when connectable and 0.1 otherwise. Each set raises two
				// notifications.
				ConnectButtonTransparency = value ? 1 : 0.1;
			}
		}

		/// <summary>
		/// The translucency of the connection button based on whether the connection is enabled.
		/// </summary>
		public double ConnectButtonTransparency
		{
			get { return connectButtonTransparency; }
			set
			{
				connectButtonTransparency = value;
				Notify("ConnectButtonTransparency");
			}
		}

		/// <summary>
		/// The name of this connection to bind to UI
		/// </summary>
		public string Name
		{
			get { return name; }
			set
			{
				name = value;
				Notify("Name");
			}
		}

		/// <summary>
		/// The textual status of this connection
		/// </summary>
		public string Status
		{
			get { return status; }
			set
			{
				status = value;
				Notify("Status");
			}
		}

		/// <summary>
		/// Textual messages associated with the connections status
		/// </summary>
		public string Messages
		{
			get { return messages; }
			set
			{
				messages = value;
				Notify("Messages");
			}
		}

		/// <summary>
		/// Terse labelling of the connection type
		/// </summary>
		public string ConnectionType { get; protected set; }

		/// <summary>
		/// The last time this connection communicated with the program
		/// </summary>
		public DateTime? LastContactTime
		{
			get
			{
				return lastContactTime;
			}
			set
			{
				lastContactTime = value;
				Notify("LastContactTime");
			}
		}

		#endregion

		#region State handling

		/// <summary>
		/// The current state of the connection; eg. <see cref="ConnectedItemState">ConnectedItemState.Connected</see>
		/// </summary>
		public ConnectedItemState State
		{
			get
			{
				return connectedItemState;
			}
			set
			{
				connectedItemState = value;
				Notify("State");
				// Runs after the State notification, so listeners see State change before Status,
				// and possibly IsConnectable, follows.
				OnStateChanged();
			}
		}

		#endregion


		/// <summary>
		/// Starts in the Unavailable state given by the field initialisers.
		/// </summary>
		public ConnectedItemModel()
		{
		}

		/// <summary>
		/// Attempts to connect this connection
		/// </summary>
		public void Connect()
		{
			// Does nothing unless a subclass overrides DoConnect.
			DoConnect();
		}

		/// <summary>
		/// Attempts to disconnect this connection
		/// </summary>
		public void Disconnect()
		{
			// Does nothing unless a subclass overrides DoDisconnect.
			DoDisconnect();
		}

		/// <summary>
		/// Method to perform the internal connecting actions
		/// </summary>
		protected virtual void DoConnect() { /* Abstract */ }
		/// <summary>
		/// Method to perform the internal disconnecting actions
		/// </summary>
		protected virtual void DoDisconnect() { /* Abstract */ }

		/// <summary>
		/// Sets the displayed message.
		/// </summary>
		/// <param name="message">The status message to display</param>
		protected virtual void SetMessage(string message)
		{
			// Writes the field and notifies directly, giving the same effect as the Messages
			// setter. Subclasses can override this to change it.
			messages = message;
			Notify("Messages");
		}

		/// <summary>
		/// Fires when a connection successfully connects and is a working state. We can communicate with it
		/// now.
		/// </summary>
		/// <param name="args"><see cref="ConnectedItemEventArgs"/></param>
		protected void OnConnected(ConnectedItemEventArgs args)
		{
			// With no subscribers nothing happens. The same holds for the other raise helpers
			// below.
			if (ConnectSuccessful != null)
				ConnectSuccessful(this, args);
		}
		/// <summary>
		/// Fires when a connection is disconnected. eg. Bluetooth is turned off
		/// </summary>
		protected void OnDisconnected()
		{
			if (Disconnected != null)
				Disconnected(this, new EventArgs());

		}
		/// <summary>
		/// Fires when a connection attempt is cancelled
		/// </summary>
		/// <param name="args"><see cref="ConnectedItemEventArgs"/></param>
		protected void OnConnectCancelled(ConnectedItemEventArgs args)
		{
			if (ConnectCanceled != null)
				ConnectCanceled(this, args);

		}
		/// <summary>
		/// Fires when a connection attempt fails to connect
		/// </summary>
		/// <param name="args"><see cref="ConnectedItemEventArgs"/></param>
		protected void OnConnectFailed(ConnectedItemEventArgs args)
		{
			if (ConnectFailed != null)
				ConnectFailed(this, args);
		}

		/// <summary>
		/// Maps each state to its localized status text. Only Available changes IsConnectable,
		/// setting it true; no state here sets it back to false.
		/// </summary>
		void OnStateChanged()
		{
			switch (State)
			{
				case ConnectedItemState.Disconnected:
					Status = L10n.Localize("Connect_StatusDisconnected");
					break;

				case ConnectedItemState.Available:
					Status = L10n.Localize("Connect_StatusAvailable");
					IsConnectable = true;
					break;

				case ConnectedItemState.ConnectCancelled:
					Status = L10n.Localize("Connect_StatusCancelled");
					break;

				case ConnectedItemState.Connected:
					Status = L10n.Localize("Connect_StatusConnected");
					break;

				case ConnectedItemState.ConnectFailed:
					Status = L10n.Localize("Connect_StatusFailed");
					break;

				case ConnectedItemState.Connecting:
					Status = L10n.Localize("Connect_StatusConnecting");
					break;

				case ConnectedItemState.ConnectTimedOut:
					Status = L10n.Localize("Connect_StatusTimeout");
					break;

				case ConnectedItemState.Unavailable:
					Status = L10n.Localize("Connect_StatusUnavailable");
					break;

				// Any state not listed leaves Status unchanged.
				case ConnectedItemState.LoadingSettings:
					Status = L10n.Localize("Connect_LoadingSettings");
					break;

				case ConnectedItemState.LoadingSettingsFailed:
					Status = L10n.Localize("Connect_LoadingSettingsFailed");
					break;
			}
		}
	}

	/// <summary>
	/// Model information for connected item representing a connection over a wireless home network
	/// </summary>
	public class ConnectedSyncModel : ConnectedItemModel
	{
		/// <summary>
		/// Model of connected item that represents a connection over IP on wireless (or wired) network
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="ipaddress">IP Address</param>
		/// <param name="port">Port</param>
		public ConnectedSyncModel(string name, string ipaddress, int port)
		{
			if (string.IsNullOrEmpty(name))
				name = ipaddress;

			// The "Sync" prefix is not localized.
			Name = string.Format("Sync {0}", name);
			IPAddress = ipaddress;
			Port = port;
		}

		/// <summary>
		/// IP Address of this device
		/// </summary>
		public string IPAddress { get; private set; }

		/// <summary>
		/// Port of this device
		/// </summary>
		public int Port { get; private set; }
	}
}
