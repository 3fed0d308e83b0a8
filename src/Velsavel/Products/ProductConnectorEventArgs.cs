/*
 * Payloads for the connector's two events: a state change with its message, and a chunk of sent or
 * received bytes. Readers should use Count, since Data may hold more bytes than Count.
 */
using System;

namespace Velsavel.Products {

	public class ConnectionChangedEventArgs : EventArgs
	{
		public IProductConnector product { get; set; }
		public ProductConnectionState oldstate { get; set; }
		public ProductConnectionState newstate { get; set; }
        public string message { get; set; }
	}

	public class CommunicationEventArgs : EventArgs
	{
		public IProductConnector product { get; set; }
        public byte[] Data { get; set; }
        public int Count { get; set; }
		public bool IsRx { get; set; }
	}
	
}
