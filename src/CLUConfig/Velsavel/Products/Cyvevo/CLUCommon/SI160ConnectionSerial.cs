/*
 * Talks to an SI.160 device over a serial port, built from a port name and baud rate. SendCommand
 * opens the port on demand, with 2-second timeouts, and writes the command plus a carriage return.
 * It then skips the echo and collects reply text until the SI.160> prompt, raising OnDataReceived
 * as the text grows. Failures are caught and their text is kept in LastError instead of being
 * thrown.
 */
using System;
using System.IO.Ports;

namespace Velsavel.Products.Cyvevo.CLUCommon
{
    public delegate void SI160DataReceived( object sender, int length, string data);

    public class SI160ConnectionSerial : ISI160Connection
    {
        private SerialPort _sp;

        private String _lastErrMsg = string.Empty;

        /// <summary>
        /// Holds ee.ToString() of the most recent caught exception; none of the shown code clears
        /// it.
        /// </summary>
        public string LastError
        {
            get { return _lastErrMsg; }
        }

        public event SI160DataReceived OnDataReceived;

        public SI160ConnectionSerial(String PortName, int BaudRate)
        {
            _sp = new SerialPort(PortName, BaudRate);
        }

        public SI160ConnectionSerial(String PortName, String BaudRateStr)
        {
            int baudrate = 115200;
            int.TryParse(BaudRateStr, out baudrate);

            _sp = new SerialPort(PortName, baudrate);
        }

        /// <summary>
        /// Expects ConnectionInformation as "port,baud", e.g. "COM3,9600"; with any other number of
        /// comma-separated parts the port name stays empty.
        /// </summary>
        public SI160ConnectionSerial(ProductConnectionInfo Info)
        {
            string baudRateStr = "115200";
            string portNameStr = "";

            string[] connInfoSplit = Info.ConnectionInformation.Split(',');
            if (connInfoSplit.Length == 2)
            {
                portNameStr = connInfoSplit[0];
                baudRateStr = connInfoSplit[1];
            }

            int baudrate = 115200;
            int.TryParse(baudRateStr, out baudrate);
            _sp = new SerialPort(portNameStr, baudrate);
        }

        public bool ConnectionState
        {
            get { return (_sp != null && _sp.IsOpen); }
        }

        public bool OpenPort()
        {
            bool rc = false;
            if (_sp == null)
            {
                return rc;
            }

            try
            {
                if (!_sp.IsOpen)
                {
                    _sp.ReadTimeout = 2000;
                    _sp.WriteTimeout = 2000;
                    _sp.Open();
                }
            }
            catch (Exception ee)
            {
                _lastErrMsg = ee.ToString();
            }
            // The result reflects the port's actual state, so a port that is already open returns
            // true and a failed Open returns false.
            rc = _sp.IsOpen;

            return rc;
        }

        public bool ClosePort()
        {
            bool rc = false;
            if (_sp == null)
            {
                return rc;
            }

            try
            {
                _sp.Close();
                rc = true;
            }
            catch (Exception ee)
            {
                _lastErrMsg = ee.ToString();
            }
            // Success means the port is closed afterwards, whether or not Close threw.
            rc = !_sp.IsOpen;

            return rc;
        }

        public string SendCommand(string cmd)
        {
            string rv = string.Empty;

            // Opens the port lazily; if that fails, the empty string is returned and nothing is
            // written.
            if (!_sp.IsOpen && !OpenPort())
            {
                return rv;
            }

            // The length is taken before the carriage return is appended, so the echo match below
            // covers only the command text.
            int cmdLen = cmd.Length;
            int cmdIdx = 0;
            int foundPromptLocation = 0;
            char[] buf = new char[1];
            string echoBuf = string.Empty;
            string respBuf = string.Empty;

            _sp.BaseStream.Flush();

            //add carriage return
            cmd += '\r';

            _sp.Write(cmd);

            try
            {
                //read echo from serial port
                while (_sp.Read(buf, 0, 1) == 1)
                {
                    // Echoed characters are matched in order and any that differ are dropped. For
                    // "ver", reading stops after 'v', 'e' and 'r', so the echoed carriage return
                    // lands in the reply buffer.
                    if (buf[0] == cmd[cmdIdx])
                    {
                        echoBuf += buf[0];
                        cmdIdx++;
                    }

                    if (cmdIdx == cmdLen)
                    {
                        break;
                    }
                }

                while (_sp.Read(buf, 0, 1) == 1)
                {
                    respBuf += buf[0];

                    // OnDataReceived receives the whole reply accumulated so far, not just the
                    // newest character.
                    foundPromptLocation = respBuf.IndexOf("SI.160>");//check if overshoot prompt
                    if (foundPromptLocation > 0)
                    {
                        break;
                    }

                    if (OnDataReceived != null)
                    {
                        OnDataReceived.Invoke(this, respBuf.Length, respBuf);
                    }
                }

                // Returns the reply up to the prompt; a read timeout is caught and leaves the
                // result empty.
                rv = respBuf.Substring(0, foundPromptLocation);
            }
            catch(Exception ee)
            {
                _lastErrMsg = ee.ToString();
            }

            return rv;
        }
    }
}
