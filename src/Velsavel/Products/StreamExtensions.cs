using Velsavel.Products.SI162;
using Velsavel.Products.SI95;
using System;
using System.Net.Sockets;
using System.Text;

namespace Velsavel.Products
{

    /// <summary>
    /// Streams Product Loader Helper
    /// This class helps us deterime what kind/type of device we are talking to
    /// </summary>
    public static class StreamExtensions
    {
        /// <summary>
        /// Attempts to determine what kind of Digital Unit we are connected to
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="connector"></param>
        /// <param name="client"></param>
        /// <returns></returns>
        public static bool TryConnectToVelsavelProduct(this System.IO.Stream stream, out IProductConnector connector, object client=null)
        {
            bool result = false;
            connector = null;

            // Up to three probes: each sends a carriage return, then waits up to 500 ms for a
            // reply. Probing stops at the first reply that has any bytes at all.
            int attempts = 3;
            string response = string.Empty;
            do
            {
                attempts--;

                // send a carriage return to request a response from the device
                stream.Write("\r", 1000);

                // Any received byte counts as success, even if '>' never arrived. The parse below
                // then rejects a reply that has no '>' after the first "\r\n".
                result = stream.ReadTo('>', 500, out response) > 0;
            } while (attempts > 0 && !result);


            if (result)
            {
                // Devices respond like this:
                // \r\nSiS95 Version System v3.2.0.6 Build 13\r\n>

                int startIndex = response.IndexOf("\r\n");
                int endIndex = response.IndexOf('>');

                if (startIndex >= 0 && endIndex > startIndex + 2)
                {
                    // remove everything upto the end of the return carriage \r\n
                    startIndex += 2;
                    string hw = response.Substring(startIndex, (endIndex - startIndex));
                    hw = hw.ToLower();

                    // When no client is given, the stream itself is passed to the loader as the
                    // client.
                    if (client == null)
                        client = stream;
                    connector = ProductLoader.LoadConnectorTypeFromConsoleResponse(hw, client);
                }
                else
                    result = false;
            }
            // The return value follows the connector, not result. result only decides whether the
            // reply is parsed.
            return (connector != null);
        }

        /// <summary>
        /// Writes A string of data to the stream
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="data"></param>
        public static void Write(this System.IO.Stream stream, string data, int timeout=1000)
        {
            // Data is sent as UTF-8 bytes. If the stream cannot write, nothing is sent and no
            // error is raised.
            byte[] writeData = UTF8Encoding.Default.GetBytes(data);

            if (stream.CanWrite)
            {
                if (stream.CanTimeout) stream.WriteTimeout = timeout;
                stream.Write(writeData, 0, writeData.Length);
            }
        }

        /// <summary>
        /// Reads bytes from the stream until the specified character is found or a timeout occurs
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="readtochar"></param>
        /// <param name="timeout"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static int ReadTo(this System.IO.Stream stream, char readtochar, int timeout, out string result)
        {
            result = string.Empty;

            int nextByte = 0;
            // The deadline is measured on the wall clock from here. The loop ends once readtochar
            // has been read (and kept in result) or the timeout has elapsed.
            DateTime start = DateTime.Now;

            if (stream.CanRead)
            {
                if (stream.CanTimeout) stream.ReadTimeout = timeout;

                // keep reading until we find our char or there was a timeout
                do
                {
                    try
                    {
                        // Each byte becomes one char, so multi-byte UTF-8 characters are not
                        // decoded.
                        nextByte = stream.ReadByte();
                    }
                    catch (TimeoutException)
                    {
                        // Timeouts and I/O errors count as "no byte yet", so the loop keeps going
                        // until the deadline.
                        nextByte = -1;
                    }
                    catch (System.IO.IOException)
                    {
                        nextByte = -1;
                    }
                    // if we received something then store it
                    if (nextByte > -1)
                        result += (char)nextByte;

                    else
                        // if nothing was read, wait 10 milliseconds before reading again, otherwise we'll just continually spin the cpu
                        if (timeout > 10)
                        System.Threading.Thread.Sleep(10);
                } while (nextByte != readtochar && (DateTime.Now - start).TotalMilliseconds < timeout);
            }

            // Returns 0 when the stream cannot read or nothing arrived.
            return result.Length;
        }


        /// <summary>
        /// Checks whether there is data to process before we wait for it
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static bool HasData(this System.IO.Stream stream)
        {
            // A NetworkStream reports whether received data is waiting. Any other stream counts as
            // having data only if it is seekable and non-empty, whatever its position.
            if (stream is NetworkStream)
                return ((stream as NetworkStream).DataAvailable);
            return (stream.CanSeek && stream.Length > 0);
        }

    }

    /// <summary>
    /// Client extensions
    /// </summary>
    public static class TcpClientExtensions
    {
        /// <summary>
        /// Try to determine what kind of Product we are talking to
        /// </summary>
        /// <param name="client"></param>
        /// <param name="connector"></param>
        /// <returns></returns>
        public static bool TryConnectToVelsavelProduct(this TcpClient client, out IProductConnector connector)
        {
            connector = null;
            if (client.Connected)
            {
                // The stream from GetStream is not disposed here, so the client stays usable
                // afterwards.
                NetworkStream stream = client.GetStream();
                StreamExtensions.TryConnectToVelsavelProduct(stream, out connector, client);

            }
            return (connector != null);
        }

        /// <summary>
        /// Try to determine what kind of Product we are talking to
        /// </summary>
        /// <param name="client"></param>
        /// <param name="connector"></param>
        /// <returns></returns>
        public static bool TryConnectToVelsavelProduct(this Socket client, out IProductConnector connector)
        {
            connector = null;
            if (client.Connected)
            {

                // This constructor does not take ownership of the socket, so disposing the stream
                // leaves the socket open.
                using (NetworkStream stream = new NetworkStream(client))
                {
                    StreamExtensions.TryConnectToVelsavelProduct(stream, out connector, client);
                }

            }
            return (connector != null);
        }
    }
}
