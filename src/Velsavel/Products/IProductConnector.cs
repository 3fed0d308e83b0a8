/*
 * Contract for a disposable connection to a product: identity strings, events for connection
 * changes and traffic, and calls to connect and disconnect.
 */
using System;

namespace Velsavel.Products {

	public interface IProductConnector : IDisposable
	{
		string	ProductNumber { get;}
		string	ProductName { get;}
		string	ProductSerial { get;}

		string  DeviceName { get; }
        string  DeviceUid { get; }

		event EventHandler<ConnectionChangedEventArgs> OnConnectionChanged;
        event EventHandler<CommunicationEventArgs> OnCommunication;

        void ConnectProduct();
        void DisconnectProduct();
	}
}
