/*
 * Tests Modbus RTU packets against a stream that acts as the slave. A read request is written out
 * and the canned reply is parsed into signed registers. Each read helper must use its own function
 * code, and a packet with a flipped bit or a wrong byte count is refused.
 */
using System;
using System.IO;
using Velsavel.Protocols.Modbus;
using Xunit;

namespace Velsavel.Tests.Products
{
    public class ModbusTests
    {
        // A Modbus RTU slave on the line: answers a read of holding registers with their values
        class SlaveStream : MemoryStream
        {
            public byte[] Request;
            readonly byte[] reply;

            public SlaveStream(byte[] reply) { this.reply = reply; }

            /// <summary>
            /// Keeps a copy of what the master wrote, puts the canned reply in its place and
            /// rewinds, so the next read returns the reply.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                Request = new byte[count];
                Array.Copy(buffer, offset, Request, 0, count);
                base.Write(reply, 0, reply.Length);
                Position = 0;
            }
        }

        [Fact]
        public void ReadRegistersPacketIsSentAndTheReplyParsed()
        {
            // The payload starts with the byte count 4, then registers 0x012C and 0xFFFE, which
            // are read as 300 and -2.
            var reply = new ModbusRTUPacket(1, 3, new byte[] { 4, 0x01, 0x2C, 0xFF, 0xFE }).ToBytes();
            var line = new SlaveStream(reply);

            var answer = line.SendModbus(ModbusRTUPacket.CreateFunctionReadReg(1, 0, 2));

            // The request is slave 1, function 3, start register 0 and count 2, followed by two
            // check bytes.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x02, 0xC4, 0x0B }, line.Request);
            Assert.Equal(1, answer.SlaveAddress);
            Assert.Equal(3, answer.Function);
            Assert.Equal(new short[] { 300, -2 }, answer.PayloadToShort());
        }

        [Fact]
        public void EachRegisterTableIsReadWithItsFunctionCode()
        {
            Assert.Equal(1, ModbusRTUPacket.CreateReadDigitalHoldingRegs(1, 0, 2).Function);
            Assert.Equal(2, ModbusRTUPacket.CreateReadDigitalInputRegs(1, 0, 2).Function);
            Assert.Equal(3, ModbusRTUPacket.CreateReadAnalogHoldingRegs(1, 0, 2).Function);
            Assert.Equal(4, ModbusRTUPacket.CreateReadAnalogInputRegs(1, 0, 2).Function);
        }

        [Fact]
        public void CorruptedPacketIsRefused()
        {
            var bytes = new ModbusRTUPacket(1, 3, new byte[] { 2, 0x01, 0x2C }).ToBytes();
            Assert.Equal(new byte[] { 2, 0x01, 0x2C }, ModbusRTUPacket.FromBytes(bytes).Payload);

            // Byte 3 is the first data byte; after its low bit is flipped, the packet no longer
            // matches its check bytes.
            bytes[3] ^= 0x01;
            Assert.Throws<ModbusException>(() => ModbusRTUPacket.FromBytes(bytes));
            // The byte count says 4 but only two data bytes follow, so the payload cannot be read
            // as registers.
            Assert.Throws<ModbusException>(() => new ModbusRTUPacket(1, 3, new byte[] { 4, 0x01, 0x2C }).PayloadToShort());
        }
    }
}
