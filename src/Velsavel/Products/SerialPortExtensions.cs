/*
 * Connects to a product over an already open serial port by passing its base stream, plus the port
 * itself, to a stream-level connect routine; the throwing method wraps the Try method.
 */
namespace Velsavel.Products
{
    using System.IO.Ports;

    public static class SerialPortExtensions
    {
        #region Methods
        public static IProductConnector ConnectToVelsavelProduct(this SerialPort client)
        {
            IProductConnector connector = null;
            if (!client.TryConnectToVelsavelProduct(out connector))
            {
                throw new ProductConnectorException((IProductConnector)null, "Failed to connect");
            }
            return connector;
        }

        public static bool TryConnectToVelsavelProduct(this SerialPort client, out IProductConnector connector)
        {
            connector = null;
            // A closed port is left alone, so the method returns false with a null connector.
            if (client.IsOpen)
            {
                client.BaseStream.TryConnectToVelsavelProduct(out connector, client);
            }

            // Success is judged by whether a connector came back, not by what the stream call
            // returned.
            return connector != null;
        }
        #endregion
    }
}
