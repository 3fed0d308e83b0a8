/*
 * Exception for connector operations that carries the connector that raised it along with the
 * message.
 */
using System;

namespace Velsavel.Products {
	public class ProductConnectorException : Exception
	{
		public IProductConnector Connector { get; private set; }

		public ProductConnectorException(IProductConnector con, string message) : base(message)
		{
			Connector = con;
		}
	}
}
