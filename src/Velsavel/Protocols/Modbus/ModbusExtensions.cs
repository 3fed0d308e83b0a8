/*
 * Sends one Modbus RTU request over a stream and reads back the reply, in a blocking form and an
 * async form that follow the same steps. Each flushes the stream, writes the encoded packet and
 * waits briefly. It then reads until at least four bytes have arrived or a read times out.
 * Whatever bytes were gathered are parsed by ModbusRTUPacket.FromBytes, and null is returned when
 * nothing arrived.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace Velsavel.Protocols.Modbus
{
    public static class ModbusSerialExtensions
    {

        private const int _rxDelayMs  = 100;
        private const int _rxTimeoutMs = 500;

        public static ModbusPacket SendModbus(this Stream stream, ModbusPacket packet, int timeoutMs = 500)
        {
            ModbusPacket rxPacket = null;
            var rxCount = 0;
            var rxBuff = new byte[1024];

            var txBytes = packet.ToBytes();

            using (var cts = new CancellationTokenSource())
            {
                stream.Flush();
                stream.Write(txBytes, 0, txBytes.Length);

                // Four bytes is the shortest frame FromBytes accepts. Reading stops once that many
                // have arrived, or when a read misses timeoutMs, which also cancels that read.
                // Each pass first waits 150 ms.
                while (rxCount < 4)
                {
                    Task.Delay(150).Wait();

                    var readTask = stream.ReadAsync(rxBuff, rxCount, rxBuff.Length - rxCount, cts.Token);
                    if (readTask.Wait(timeoutMs))
                    {
                        rxCount += readTask.Result;
                    }
                    else
                    {
                        cts.Cancel();
                        break;
                    }
                }

                // A reply of one to three bytes still reaches FromBytes, which throws
                // ModbusException for being too short.
                if (rxCount > 0)
                {
                    var bufftx = new byte[rxCount];
                    Array.Copy(rxBuff, bufftx, rxCount);
                    rxPacket = ModbusRTUPacket.FromBytes(bufftx);
                }
            }
            return rxPacket;
        }

        public static async Task<ModbusPacket>SendModbusAsync(this Stream stream, ModbusPacket packet, CancellationToken cancelToken)
        {
            ModbusPacket rxPacket = null;
            var rxCount = 0;
            var rxBuff = new byte[1024];

            var txBytes = packet.ToBytes();

            await stream.FlushAsync(cancelToken);
            await stream.WriteAsync(txBytes, 0, txBytes.Length, cancelToken);
            // Give the device a small amount of time to respond
            await Task.Delay(_rxDelayMs, cancelToken).ContinueWith((dt) =>
            {
                // The read loop runs inside the continuation with a blocking wait of _rxTimeoutMs
                // per read. The linked source lets either the caller's token or the local timeout
                // cancel the pending read.
                using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(cancelToken))
                while (rxCount < 4)
                {
                    var readTask = stream.ReadAsync(rxBuff, rxCount, rxBuff.Length - rxCount, readCts.Token);
                    if (readTask.Wait(_rxTimeoutMs))
                    {
                        rxCount += readTask.Result;
                    }
                    else
                    {
                        readCts.Cancel();
                        break;
                    }
                }
                if (rxCount > 0)
                {
                    var bufftx = new byte[rxCount];
                    Array.Copy(rxBuff, bufftx, rxCount);
                    rxPacket =  ModbusRTUPacket.FromBytes(bufftx);
                }
                return rxPacket;
            } );
            // rxPacket was assigned inside the awaited continuation, so it holds the parsed reply
            // or null.
            return rxPacket;
        }
    }
}
