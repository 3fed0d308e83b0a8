/*
 * Abstracts a command link to an SI.160 device: open, close, query state, send commands and stream
 * received text.
 */
namespace Velsavel.Products.Cyvevo.CLUCommon
{    
    public interface ISI160Connection
    {
        event SI160DataReceived OnDataReceived;
        bool ConnectionState { get; }
        bool OpenPort();
        bool ClosePort();
        string SendCommand(string cmd);
    }
}
