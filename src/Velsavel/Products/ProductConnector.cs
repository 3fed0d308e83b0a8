/*
 * Wraps a byte stream for one product, tracks its connection state and raises events when that
 * state changes and when bytes are written or read through the locked paths. A Stream passed to
 * the constructor is used directly and the connector starts out Connected. Other connection
 * objects are handled by ConnectAsync and DisconnectAsync, which choose what to do from the
 * runtime type name of that object. Both methods share one pending task and one cancellation
 * source, so each call cancels and waits for the previous one first. Reads either make a single
 * Stream.Read with a temporarily swapped timeout or run a bounded background read, and ReadTo
 * builds text one byte at a time on top of that. Static helpers cover clock rounding and hex
 * parsing.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;

namespace Velsavel.Products {
    public class ProductConnector : IProductConnector, IDisposable
    {
        /// <summary>
        /// Local time with exactly one hour removed while daylight saving is in effect, so results
        /// stay on standard time across the switch.
        /// </summary>
        public static DateTime NowNonDST
        {
            get
            {
                DateTime time = DateTime.Now;

                if (time.IsDaylightSavingTime())
                {
                    time = time.AddHours(-1);
                }
                return time;
            }
        }

        public static bool isAlphaNumeric(string strToCheck)
        {
            // The + means an empty string does not match, and any character outside ASCII letters
            // and digits fails the whole string.
            Regex objAlphaNumericPattern = new Regex("^[A-Za-z0-9]+$");
            return objAlphaNumericPattern.IsMatch(strToCheck);
        }

        /// <summary>
        /// Counts whole seconds since DateTime.MinValue, rounds down to a multiple of the interval,
        /// then adds one interval. With a 60 s interval, 10:00:45 gives 10:01:00, and exactly
        /// 10:01:00 gives 10:02:00. The result is always strictly later than the truncated input.
        /// An interval of zero throws DivideByZeroException.
        /// </summary>
        public static DateTime CalculateNextLogTime(DateTime currentTime, int logIntervalSeconds)
        {
            DateTime nextTime;
            // The cast truncates fractional seconds, so sub-second parts of currentTime never
            // affect the boundary.
            long elapsedTimeSec = (long)(currentTime - DateTime.MinValue).TotalSeconds;
            long remainder = elapsedTimeSec % logIntervalSeconds;
            nextTime = DateTime.MinValue;
            return nextTime.AddSeconds(elapsedTimeSec - remainder + logIntervalSeconds);
        }

        /// <summary>
        /// Each pair of characters becomes one byte, high nibble first: "1F" gives 1 &lt;&lt; 4
        /// plus 15, which is 31. An empty string returns an empty array.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            if (hex.Length % 2 == 1)
            {
                throw new Exception("The binary key cannot have an odd number of digits");
            }

            // Halving the length by shift is exact here because the odd case has already thrown.
            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }

        public double GetVersionFromString(string str)
        {
            double version = 0.0f;

            if (str == null) return 0.0f;

            str = str.ToLower();

            str.IndexOf('v');
                    
            return version;
        }

        public static int GetHexVal(char hex)
        {
            // Offsets by character range: digits are below ':' and lose 48, uppercase letters lose
            // 55 so that 'A' (65) maps to 10, and lowercase letters lose 87 so that 'a' (97) maps
            // to 10. Input is not validated, so any other character gives a value outside 0–15.
            return (int)(hex - (hex < ':' ? 48 : (hex < 'a' ? 55 : 87)));
        }

        #region Properties

        /// <summary>
        /// Null when the constructor was given no Stream.
        /// </summary>
        public Stream Stream { get { return _stream; } }

        public TimeZoneInfo TimeZoneInfo { get { return _timeZoneInfo; } set { _timeZoneInfo = value; } }

        /// <summary>
        /// Converts the current UTC time into the configured zone, with that zone's daylight rule
        /// applied.
        /// </summary>
        public DateTime LocalNow { get { return TimeZoneInfo.ConvertTime(DateTime.UtcNow, TimeZoneInfo.Utc, TimeZoneInfo); } }
        /// <summary>
        /// Adds only the zone's base offset and ignores daylight adjustment. Kind is Unspecified,
        /// so later conversions do not treat the value as local or UTC time.
        /// </summary>
        public DateTime LocalNowNonDST { get { return DateTime.SpecifyKind(DateTime.UtcNow + TimeZoneInfo.BaseUtcOffset, DateTimeKind.Unspecified); } }

        #endregion
      
        #region Fields
        private Stream _stream;

        /// <summary>
        /// The object handed to the constructor. Its runtime type name decides the connect and
        /// disconnect branches.
        /// </summary>
        private object _connectingObject;
        /// <summary>
        /// Also used as the lock object for Write, WriteByte and ReadCustom. Instances whose
        /// connection objects share a type therefore serialise those calls against each other.
        /// </summary>
        private Type _connectingObjectType;
        private object _connectingObjectDetails;

        /// <summary>
        /// The most recent connect or disconnect task. The next call to either method cancels it
        /// and waits up to five seconds for it to finish.
        /// </summary>
        private Task _connectingTask;
        private CancellationTokenSource _connectingCancellationTokenSource;

        private TimeZoneInfo _timeZoneInfo;

        /// <summary>
        /// Per-byte timeout in ReadTo and the default wait in ReadCustom, in milliseconds.
        /// </summary>
        private const int ReadTimeoutDefault = 500;

        private string _productNumber = string.Empty;
        private string _productName = string.Empty;
        private string _productSerial = string.Empty;

        private string _deviceName = string.Empty;
        private string _deviceUid = string.Empty;

        /// <summary>
        /// Starts Disconnected. The constructor switches it to Connected only when it is given a
        /// Stream.
        /// </summary>
        private ProductConnectionState _conState = Products.ProductConnectionState.Disconnected;
        #endregion

        #region Constructor

        /// <summary>
        /// Leaves the connector without a stream or connection type, and uses the machine's local
        /// time zone.
        /// </summary>
        public ProductConnector(string productNumber, string productName, string productSerial, string deviceName, string deviceUid)
        {
            _productNumber = productNumber;
            _productName = productName;
            _productSerial = productSerial;

            _deviceName = deviceName;
            _deviceUid = deviceUid;

            _timeZoneInfo = TimeZoneInfo.Local;
        }

        public ProductConnector(object conObject, string productNumber, string productName, string productSerial, string deviceName, string deviceUid)
            : this(productNumber, productName, productSerial, deviceName, deviceUid)
        {
            _connectingObject = conObject;
            // A null object leaves the type null, so ConnectAsync later reports "No connection
            // type defined".
            _connectingObjectType = conObject != null ? conObject.GetType() : null;


            if (conObject != null)
            {
                // Both branches treat any Stream, the test stream included, as already open. Any
                // other object stays Disconnected until ConnectAsync handles it.
                if (conObject is ProductConnectorTestStream)
                {
                    _stream = conObject as Stream;
                    _conState = Products.ProductConnectionState.Connected;
                }
                else if (conObject is Stream)
                {
                    _stream = conObject as Stream;
                    _conState = Products.ProductConnectionState.Connected;
                }

            }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Sets the state without raising OnConnectionChanged, unlike UpdateConnectionState.
        /// </summary>
        public void ForceConnectionState(ProductConnectionState newstate)
        {
            _conState = newstate;
        }

        public void Flush() {
	        _stream.Flush();
        }
	
	    /// <summary>
	    /// UTF-8 encoding means non-ASCII characters produce more bytes than the string has
	    /// characters.
	    /// </summary>
	    public void Write(string data, int timeout = 1000)
        {
            byte[] b = Encoding.UTF8.GetBytes(data);
            Write(b, timeout);
        }

        /// <summary>
        /// If the stream cannot write, starts a non-waiting disconnect and returns without writing
        /// or throwing. Otherwise it applies the write timeout where supported and goes through the
        /// locked Write, which checks the state and raises OnCommunication.
        /// </summary>
        public void Write(byte[] darray, int timeout = 1000)
        {
            if (_stream.CanWrite == false)
            {
                LostConnection();
                return;
            }

            if (_stream != null)
            {
                if (_stream.CanTimeout) _stream.WriteTimeout = timeout;
                Write(darray, 0, darray.Length);
            }
        }

	    public int ReadTo(char readtochar, int timeout, out string result) {
		    return ReadTo(readtochar.ToString(), timeout, out result);
	    }

        /// <summary>
        /// Empty hook that subclasses can override.
        /// </summary>
        protected virtual void WriteLog(string format, params object[] args)
        {

        }

	    /// <summary>
	    /// Reads one byte at a time with a 500 ms timeout and casts each byte straight to a char,
	    /// so no text decoding takes place. It stops once the text ends with readto, or when the
	    /// budget of empty reads runs out. It returns the full length including the terminator, or
	    /// 0 on timeout, even though result then still holds whatever partial data arrived.
	    /// </summary>
	    public virtual int ReadTo(string readto, int timeout, out string result) {
		    result = string.Empty;
		    int currentbyte = 0;
		    bool complete = false;			
		
		    int readtimeout = ReadTimeoutDefault;
		    // Only empty reads spend this budget: a timeout of 2000 allows 1 + 2000/500 = 5 failed
		    // byte reads. Bytes that keep arriving never end the loop on their own.
		    int maxtransfertime = 1 + (timeout / readtimeout);


		    if(_stream != null)
		    {
			    do
			    {
                    // A closed stream ends the loop immediately and starts a background
                    // disconnect, so the method returns 0.
                    if (_stream.CanRead == false)
                    {
                        LostConnection();
                        break;
                    }
				    // ReadByte suppresses exceptions, so a read error or timeout counts here as an
				    // empty read.
				    currentbyte = ReadByte(readtimeout);
				    if(currentbyte > -1)
				    {
					    result += ((char)currentbyte);
				    }
				    else
				    {
					    maxtransfertime--;
				    }
				    complete = result.EndsWith(readto);
			    }while(complete == false && maxtransfertime > 0);
		    }		
	
		    if(complete == false)
		    {
			    return 0;
		    }
		
		    return result.Length;
	    }

        /// <summary>
        /// Throws ProductConnectorException unless the state is Connected. Handlers receive the
        /// whole buffer and the count, but not the offset.
        /// </summary>
        public virtual void Write(byte[] buffer, int offset, int count)
        {
            lock (_connectingObjectType)
            {
                if (_conState == ProductConnectionState.Connected)
                {
                    _stream.Write(buffer, offset, count);
                    if (OnCommunication != null)
                    {
                        OnCommunication(this, new CommunicationEventArgs { product = this, Data = buffer, Count = count, IsRx = false });
                    }
                }
                else
                {
                    throw new ProductConnectorException(this, "Can not write when connection state is not connected");
                }
            }
        }

        /// <summary>
        /// Same state check and event as Write, with a one-byte array as the event data.
        /// </summary>
        public virtual void WriteByte(byte value)
        {
            lock (_connectingObjectType)
            {
                if (_conState == ProductConnectionState.Connected)
                {
                    _stream.WriteByte(value);
                    if (OnCommunication != null)
                    {
                        OnCommunication(this, new CommunicationEventArgs { product = this, Data = new byte[] { value }, Count = 1, IsRx = false });
                    }
                }
                else
                {
                    throw new ProductConnectorException(this, "Can not write when connection state is not connected");
                }
            }
        }

        /// <summary>
        /// Keeps the stream's current timeout and suppresses exceptions. A failed read or an
        /// end-of-stream read of zero bytes both return -1.
        /// </summary>
        public int ReadByte()
        {
            byte[] value = new byte[1];
            if (Read(value, 0, 1, null, false, false) != 1)
            {
                return -1;
            }

            return value[0];
        }

        /// <summary>
        /// Like ReadByte, but applies the given timeout for this one read and restores the previous
        /// timeout afterwards.
        /// </summary>
        public int ReadByte(int timeoutMs)
        {
            byte[] value = new byte[1];
            if (Read(value, 0, 1, timeoutMs, false, false) != 1)
            {
                return -1;
            }

            return value[0];
        }

       

        public int Read(byte[] buffer, int offset, int count, int? timeoutMs = null, bool throwException = true, bool useCustomRead = false)
        {
            return Read(buffer, offset, count, CancellationToken.None, timeoutMs, throwException, useCustomRead);
        }

        /// <summary>
        /// With useCustomRead set, passes null as the timeout, so ReadCustom uses its 500 ms
        /// default. Otherwise it makes one Stream.Read call, which may return fewer than count
        /// bytes. This path does not check the connection state or raise OnCommunication. When
        /// throwException is false, a failed read returns 0.
        /// </summary>
        public virtual int Read(byte[] buffer, int offset, int count, CancellationToken cancelToken, int? timeoutMs = null, bool throwException = true, bool useCustomRead = false)
        {
            int orgread = 0;
            int read = 0;

            if(useCustomRead == true)
            {
                return ReadCustom(buffer, offset, count, null, throwException);
            }

            // Saves the stream's own timeout so that the value restored after the read is the
            // caller's original setting.
            if (timeoutMs != null && Stream.CanTimeout == true)
            {
                orgread = Stream.ReadTimeout;
                Stream.ReadTimeout = timeoutMs.Value;
            }

            try
            {
                read = Stream.Read(buffer, offset, count);
            } catch (Exception ex)
            {
                if(throwException == true)
                {
                    throw ex;
                }
            }


            if (timeoutMs != null && Stream.CanTimeout == true)
            {
                Stream.ReadTimeout = orgread;
            }

            

            return read;
        }

        /// <summary>
        /// Runs on a pool task and fills the buffer byte by byte until count bytes arrive or
        /// cancellation is requested. Timing is measured from the last received byte, not from the
        /// start of the call. This path skips the lock, the state check and OnCommunication.
        /// </summary>
        public Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancelToken, int? timeoutMs = null)
        {
            return Task.Factory.StartNew(()=>
            {
                int readcount = 0;

                int read = -1;

                DateTime LastRX = DateTime.UtcNow;

                // Null means five seconds without a byte before the task faults with
                // TimeoutException.
                if (timeoutMs == null) timeoutMs = 5000;

                while(readcount < count && cancelToken.IsCancellationRequested ==  false)
                {
                    if ((DateTime.UtcNow - LastRX).TotalMilliseconds > timeoutMs.Value)
                    {
                        throw new TimeoutException("ReadAsync timed out");
                    }

                    read = _stream.ReadByte();
                    if (read >= 0)
                    {
                        buffer[offset + readcount] = (byte)read;
                        readcount++;

                        LastRX = DateTime.UtcNow;
                    }else if((DateTime.UtcNow - LastRX).TotalMilliseconds > 200)
                    {
                        break;
                    }
                }

                return readcount;
            }, cancelToken);
        }

        /// <summary>
        /// Runs only while Connected. Otherwise it returns 0 without reading or throwing. Under the
        /// type lock, it starts a task that loops Stream.Read until count bytes are gathered, then
        /// waits at most the timeout for that task. On a timeout it cancels the task and either
        /// throws TimeoutException or returns the continuation's result.
        /// </summary>
        public int ReadCustom(byte[] buffer, int offset, int count, int? timeoutMs = null, bool throwException = true)
        {
            int ret = 0;

            int readtimeout = timeoutMs != null ? timeoutMs.Value : ReadTimeoutDefault;

            lock (_connectingObjectType)
            {
                if (_conState == ProductConnectionState.Connected)
                {
                    using (var cts = new CancellationTokenSource())
                    {
                        // Remembers the stream's timeout so that it can be restored once the wait
                        // is over.
                        var orgread = _stream.CanTimeout ? _stream.ReadTimeout : 0;

                        if (_stream.CanTimeout) _stream.ReadTimeout = readtimeout;
                        var token = cts.Token;

                        

                        Task<int> readTask = Task.Factory.StartNew(() =>
                        {
                            int read = 0;
                            // Cancellation is only checked between Stream.Read calls, so partial
                            // reads keep accumulating until count bytes are gathered.
                            while (read < count && token.IsCancellationRequested == false)
                            {
                                read += _stream.Read(buffer, offset + read, count - read);
                            }

                            return read;
                        }, token).ContinueWith(task =>
                        {
                            if (task.IsFaulted)
                            {
                                var exception = task.Exception.GetBaseException(); // gets the original exception
                                if (throwException) throw exception;
                                return 0;
                            }
                            if (task.IsCanceled || task.IsFaulted)
                            {
                                return 0;
                            }

                            return task.Result;
                        });
                        // Bounds the caller's wait. The inner read may still be running when this
                        // returns.
                        readTask.Wait(readtimeout);

                        if (_stream.CanTimeout) _stream.ReadTimeout = orgread;

                        if (readTask.IsCompleted == false)
                        {
                            // Signals the loop to stop at its next check, then gives it 5 ms to
                            // wind up.
                            cts.Cancel(); // Shuts down inner task
                            readTask.Wait(5);
                        }

                        if (readTask.IsFaulted == true && throwException == true)
                        {
                            throw readTask.Exception;
                        }

                        // The token is only cancelled when the wait expired, so this reports a
                        // timeout rather than a read error.
                        if (token.IsCancellationRequested == true && throwException == true)
                        {
                            throw new TimeoutException("Read stream timed out");
                        }

                        // Result blocks until the continuation finishes and rethrows if it
                        // faulted.
                        ret = readTask.Result;
                    }

                    // Data is the whole buffer, starting at index 0 regardless of offset. Count is
                    // the number of bytes read.
                    if (ret > 0 && OnCommunication != null)
                    {
                        OnCommunication(this, new CommunicationEventArgs { product = this, Data = buffer, Count = ret, IsRx = true });
                    }
                }

            }

            return ret; ;

        }

        #endregion

        #region IProductConnector

        public string ProductNumber { get {return _productNumber;}}
        public string ProductName { get {return _productName;}}
        public string ProductSerial { get { return _productSerial; } set { _productSerial = value; } }

        public string DeviceName { get { return _deviceName; } set { _deviceName = value; } }
        public string DeviceUid { get { return _deviceUid; } set { _deviceUid = value; } }

        public ProductConnectionState ConnectionState { get { return _conState; } }

        public event EventHandler<ConnectionChangedEventArgs> OnConnectionChanged;
        public event EventHandler<CommunicationEventArgs> OnCommunication;

        /// <summary>
        /// Blocks the caller until the connect task ends. Failures appear as ConnectingFailed
        /// events rather than exceptions.
        /// </summary>
        public void Connect()
        {
            ConnectAsync().Wait();
        }

        /// <summary>
        /// Snapshots the previous task and cancellation source before replacing the source, so the
        /// new task can cancel exactly the one it supersedes. Dispatch compares the exact type
        /// name. For example, a MemoryStream given to the constructor starts Connected, but
        /// reconnecting it reports "Unknown connection type".
        /// </summary>
        public Task<bool> ConnectAsync()
        {
            var task = _connectingTask;
            var cts = _connectingCancellationTokenSource;

            _connectingCancellationTokenSource = new CancellationTokenSource();

            Task<bool> st = Task.Factory.StartNew(() => 
            {
                bool ret = false;

                if(task != null && cts != null)
                {
                    cts.Cancel();

                    // If the earlier task is still running after five seconds, this attempt gives
                    // up with ConnectingFailed and returns false.
                    if(task.Wait(5000) == false)
                    {
                        UpdateConnectionState(ProductConnectionState.ConnectingFailed, "Failed to cancel existing connect");
                        return ret;
                    }

                }

                if(_connectingObjectType == null)
                {
                    UpdateConnectionState(ProductConnectionState.ConnectingFailed, "No connection type defined");
                }else if(_connectingObjectType.Name.Equals("Stream"))
                {
                    UpdateConnectionState(ProductConnectionState.ConnectingFailed, "Can not reopen a stream type");
                } 
                else if (_connectingObjectType.Name.Equals("RadioClientStream"))
                {   
                    // Radio and SPI streams have no open step and are marked Connected directly.
                    UpdateConnectionState(ProductConnectionState.Connected, "");
                    ret = true;
                }
		else if (_connectingObjectType.Name.Equals("SpiStream"))
                {   
                    UpdateConnectionState(ProductConnectionState.Connected, "");
                    ret = true;
                }
                else if (_connectingObjectType.Name.Equals("Socket"))
                {
                    try
                    {
                        if(OpenTcpSocket(_connectingObject) == true)
                        {
                            UpdateConnectionState(ProductConnectionState.Connected, "");
                            ret = true;
                        }else
                        {
                            UpdateConnectionState(ProductConnectionState.ConnectingFailed, "");
                            ret = false;
                        }
                    } catch(Exception ex)
                    {
                        // Exceptions from the open helpers become ConnectingFailed with the
                        // exception message. ret stays false.
                        UpdateConnectionState(ProductConnectionState.ConnectingFailed, ex.Message);
                    }
                }
                else if (_connectingObjectType.Name.Equals("TcpClient"))
                {
                    try
                    {
                        if (OpenTcpClient(_connectingObject) == true)
                        {
                            UpdateConnectionState(ProductConnectionState.Connected, "");
                            ret = true;
                        }
                        else
                        {
                            UpdateConnectionState(ProductConnectionState.ConnectingFailed, "");
                            ret = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        UpdateConnectionState(ProductConnectionState.ConnectingFailed, ex.Message);
                    }
                }
                else if (_connectingObjectType.Name.Equals("SerialPort"))
                {
                    try
                    {
                        if (OpenSerialPort(_connectingObject) == true)
                        {
                            UpdateConnectionState(ProductConnectionState.Connected, "");
                            ret = true;
                        }
                        else
                        {
                            UpdateConnectionState(ProductConnectionState.ConnectingFailed, "");
                            ret = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        UpdateConnectionState(ProductConnectionState.ConnectingFailed, ex.Message);
                    }
                }
                else
                {
                    UpdateConnectionState(ProductConnectionState.ConnectingFailed, "Unknown connection type");
                }
                return ret;
            }, _connectingCancellationTokenSource.Token);

            // Stored so that the next connect or disconnect call cancels and waits for this task.
            _connectingTask = st;

            return st;
        }
         

        public void Disconnect()
        {
            Disconnect(true);
        }
        /// <summary>
        /// With wait false, returns as soon as the disconnect task has been started.
        /// </summary>
        public void Disconnect(bool wait)
        {

            var st = DisconnectAsync();
            if (wait == true) st.Wait();
        }

        /// <summary>
        /// Follows the same pattern as ConnectAsync: cancel the previous task, wait for it, then
        /// act on the connection object. Here the type name is matched by substring. Unless the
        /// cancel wait times out, the outcome is reported through exactly one state update at the
        /// end.
        /// </summary>
        public Task<bool> DisconnectAsync()
        {
            var task = _connectingTask;
            var cts = _connectingCancellationTokenSource;

            _connectingCancellationTokenSource = new CancellationTokenSource();

            Task<bool> newConnect = Task.Factory.StartNew(() =>
            {
                bool ret = false;
                string message = string.Empty;

                if (task != null && cts != null)
                {
                    cts.Cancel();

                    if (task.Wait(5000) == false)
                    {
                        UpdateConnectionState(ProductConnectionState.DisconnectingFailed, "Failed to cancel existing connect");
                        return ret;
                    }

                }

                if(_connectingObjectType == null)
                {
                    UpdateConnectionState(ProductConnectionState.DisconnectingFailed, "No connection type defined");
                }else if(_connectingObjectType.Name.Contains("Stream"))
                {
                    try
                    {
                        (_connectingObject as Stream).Dispose();
                        ret = true;
                    } catch(Exception ex)
                    {
                        message = ex.Message;
                    }
                }
                else if (_connectingObjectType.Name.Equals("RadioClientStream"))
                {
                    (_connectingObject as Stream).Dispose();
                    ret = true;
                }
		else if (_connectingObjectType.Name.Equals("SpiStream"))
                {
                    (_connectingObject as Stream).Dispose();
                    ret = true;
                }
                else if (_connectingObjectType.Name.Contains("Socket"))
                {
                    try
                    {
                        ret = CloseTcpSocket(_connectingObject);
                    }
                    catch (Exception ex)
                    {
                        message = ex.Message;
                    }
                }
                else if (_connectingObjectType.Name.Contains("TcpClient"))
                {
                    try
                    {
                        ret = CloseTcpClient(_connectingObject);
                    }
                    catch (Exception ex)
                    {
                        message = ex.Message;
                    }
                }
                else if (_connectingObjectType.Name.Contains("SerialPort"))
                {
                    try
                    {
                        ret = CloseSerialPort(_connectingObject);
                    }
                    catch (Exception ex)
                    {
                        message = ex.Message;
                    }
                }
                else
                {
                    message = "Unknown connection type";
                }

                // A false ret ends in DisconnectingFailed, even when the message is empty.
                UpdateConnectionState(ret == true ? ProductConnectionState.Disconnected : ProductConnectionState.DisconnectingFailed, message);
                    
                return ret;

            }, _connectingCancellationTokenSource.Token);

            _connectingTask = newConnect;

            return newConnect;
        }

        /// <summary>
        /// Does not wait, so Write and ReadTo can return immediately while the disconnect runs in
        /// the background.
        /// </summary>
        private void LostConnection()
        {
            Disconnect(false);
        }

        /// <summary>
        /// Raises the event synchronously on the calling thread. For connect and disconnect, that
        /// is the pool task, not the caller's thread.
        /// </summary>
        private void UpdateConnectionState(ProductConnectionState newstate, string message = "")
        {
            var old = _conState;
            _conState = newstate;

            if (OnConnectionChanged != null)
            {
                OnConnectionChanged(this, new ConnectionChangedEventArgs { oldstate = old, newstate = newstate, message = message, product = this });
            }
        }

        private bool OpenTcpClient(object conClient)
        {
            return false;
        }
        private bool CloseTcpClient(object conClient)
        {
            return false;
        }
        private bool OpenTcpSocket(object conClient)
        {
            return false;
        }

        private bool CloseTcpSocket(object conClient)
        {
            return false;
        }

        private bool OpenSerialPort(object conClient)
        {
            return false;
        }
        private bool CloseSerialPort(object conClient)
        {
            return false;
        }


        /// <summary>
        /// Blocks until the disconnect task ends.
        /// </summary>
        public void Dispose()
        {
            Disconnect(true);
        }

        #endregion


        #region IProductConnector Extension (Temporary)
        /// <summary>
        /// Same as Connect.
        /// </summary>
        public void ConnectProduct() {
            Connect();
        }

        /// <summary>
        /// Same as Disconnect, waiting for completion.
        /// </summary>
        public void DisconnectProduct() {
            Disconnect();
        }

        #endregion
        
    }
}
