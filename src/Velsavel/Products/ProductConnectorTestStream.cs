/*
 * In-memory Stream for tests. Responses queued through SendResponse are handed out by Read, and
 * written bytes are gathered into lines reported at each carriage return. The queue is a
 * BlockingCollection, so one thread can queue responses while another blocks in Read. CanTimeout
 * is true, so ProductConnector's per-call ReadTimeout changes take effect here. Seeking, length
 * and position throw NotImplementedException.
 */
using System;
using System.IO;
using System.Collections.Concurrent;

namespace Velsavel.Products {
    public class ProductConnectorTestStream : Stream
    {

        public Action<string> LineSent { get; set; }

        protected virtual void OnLineSent(string line)
        {

        }

        private object writeLockObject = new object();

        BlockingCollection<byte> responseBuffer = new BlockingCollection<byte>();
        string sentBytesBuffer = string.Empty;

        /// <summary>
        /// Each char is cast to a byte, keeping its low 8 bits, so only characters up to U+00FF
        /// come through unchanged.
        /// </summary>
        public void SendResponse(string response)
        {
            for (int i = 0; i < response.Length; i++)
            {
                responseBuffer.Add((byte)response[i]);
            }
        }

        public void SendResponse(byte[] response)
        {
            for (int i = 0; i < response.Length; i++)
            {
                responseBuffer.Add(response[i]);
            }
        }

        public override bool CanTimeout
        {
            get
            {
                return true;
            }
        }

        private int writetimeout = 1000;
        private int readtimeout = 1000;
        public override int ReadTimeout
        {
            get
            {
                return readtimeout;
            }

            set
            {
                readtimeout = value;
            }
        }

        public override int WriteTimeout
        {
            get
            {
                return writetimeout;
            }

            set
            {
                writetimeout = value;
            }
        }

        public override bool CanRead
        {
            get
            {
                return true;
            }
        }

        public override bool CanSeek
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public override bool CanWrite
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Discards queued responses, not written data, and any partly gathered line stays in
        /// sentBytesBuffer.
        /// </summary>
        public override void Flush()
        {
            lock (writeLockObject)
            {
                byte dummy;
                while (responseBuffer.TryTake(out dummy)) ;
            }
        }

        public override long Length
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public override long Position
        {
            get
            {
                throw new NotImplementedException();
            }

            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The first byte waits up to ReadTimeout ms, and later bytes are taken only if already
        /// queued, so the read returns as soon as the queue runs dry: with "OK\r" queued and count
        /// 10 it returns 3. If no byte arrives in time it throws TimeoutException rather than
        /// returning 0.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int bytesRead = 0;

            for (; bytesRead < count; bytesRead++)
            {
                byte value;
                if (!responseBuffer.TryTake(out value, bytesRead == 0 ? ReadTimeout : 0))
                {
                    if (bytesRead > 0)
                        break;
                    throw new TimeoutException();
                }

                buffer[offset + bytesRead] = value;
            }

            return bytesRead;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Bytes map one-to-one to chars and gather until '\r'. The line, including the '\r', then
        /// goes to OnLineSent and LineSent while the write lock is held. '\n' gets no special
        /// handling, so writing "A\r\nB\r" reports "A\r" and then "\nB\r".
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (writeLockObject)
            {
                for (int i = 0; i < count; i++)
                {
                    char value = (char)buffer[offset + i];
                    sentBytesBuffer += value;

                    if (value == '\r')
                    {
                        OnLineSent(sentBytesBuffer);

                        if (LineSent != null)
                            LineSent(sentBytesBuffer);

                        sentBytesBuffer = string.Empty;
                    }
                }
            }
        }
    }
}
