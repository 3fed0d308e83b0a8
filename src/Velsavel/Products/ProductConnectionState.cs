/*
 * States that a product connection moves through, plus a delegate type taking the connector, the
 * old and new state, and a message.
 */
namespace Velsavel.Products
{
    public delegate void ProductConnectionChanged(IProductConnector product, ProductConnectionState oldstate, ProductConnectionState newstate, string message);

    public enum ProductConnectionState
    {
        Connected,
        Disconnected,
        Reconnecting,
        ConnectionLost,
        ConnectingFailed,
        DisconnectingFailed,
    }

    
}
