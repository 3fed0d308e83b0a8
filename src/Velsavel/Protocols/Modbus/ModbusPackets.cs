/*
 * Builds and parses Modbus RTU frames, each laid out as slave address, function code, payload,
 * then a two-byte CRC-16 with its low byte first. The static factories on ModbusRTUPacket pack a
 * start register and a count as big-endian 16-bit values into a four-byte payload. ToBytes adds
 * the header and CRC through the overridable BuildPacket, and FromBytes reverses that after
 * checking the CRC. PayloadToShort decodes a response payload made of a byte count followed by
 * big-endian 16-bit words, and errors are raised as ModbusException.
 */
using System;
using System.Collections.Generic;

namespace Velsavel.Protocols.Modbus
{
    public class ModbusException : Exception
    {
        public ModbusException(string message) : base(message)
        {
        }
        public ModbusException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ModbusPacket
    {
        public byte SlaveAddress { get; set; }
        public byte Function { get; set;  }
        public byte[] Payload { get; set; }

        /// <summary>
        /// Returns an empty array for a null or empty payload, otherwise one value per pair of data
        /// bytes after the leading count byte.
        /// </summary>
        public short[] PayloadToShort()
        {
            if (Payload == null) return (new short[0]);
            if (Payload.Length < 1) return (new short[0]);

            int expectedLen = Payload[0];
            // The first byte must equal the number of bytes after it. For {4, 0x01, 0x02, 0x03,
            // 0x04}, Length - 1 is 4, so the check passes and there are two words, 0x0102 and
            // 0x0304. With an odd count such as 3, the last data byte is dropped because nwords
            // rounds down.
            if (Payload.Length -1 != expectedLen) throw new ModbusException("Payload length does not match data count");
            int nwords = expectedLen / 2;

            var values = new short[nwords];

            for (int wordIndex = 0; wordIndex < values.Length; wordIndex++)
            {
                var valIdx = 1 + wordIndex * 2; // skip data len byte
                // Big-endian: the high byte comes first. Casting to short makes values of 0x8000
                // and above negative, so 0xFF, 0xFE gives -2.
                values[wordIndex] = (short) ((Payload[valIdx] << 8) + Payload[valIdx + 1]);
            }
            return values;
        }

        public byte[] ToBytes()
        {
            return BuildPacket();
        }

        /// <summary>
        /// The base type has no framing, so ToBytes returns an empty array unless a subclass
        /// overrides this.
        /// </summary>
        protected virtual byte[] BuildPacket()
        {
            return new byte[0]; ;
        }
   }

    public class ModbusRTUPacket : ModbusPacket
    {
        public enum FunctionCodes : int
        {
            Unknown = 0x00,
            ReadCoil = 0x01,
            ReadInputStatus = 0x02,
            ReadHoldingRegisters = 0x03,
            ReadInputRegisters = 0x04,
            ReportSlaveID = 0x11,
            Exception = 0x83
        };

        /// <summary>
        /// One address byte, one function byte and two CRC bytes surround the payload.
        /// </summary>
        private const int headerAndCrcLen = (1 + 1 + 2);

        private FunctionCodes FunctionCode => (FunctionCodes)(Function);


        public ModbusRTUPacket(byte slaveAddress, byte function, byte[] data)
        {
            this.SlaveAddress = slaveAddress;
            this.Function = function;
            this.Payload = data;
        }


        protected override byte[] BuildPacket()
        {
            // A four-byte read request payload gives an eight-byte frame.
            var packet = new byte[Payload.Length + headerAndCrcLen];

            packet[0] = this.SlaveAddress;
            packet[1] = this.Function;
            Payload.CopyTo(packet, 2);
            // The CRC covers everything except the last two bytes it is stored in, which are
            // written low byte first.
            var crcBytes = GetCRCBytes(packet, 0, (packet.Length - 2));
            crcBytes.CopyTo(packet, (packet.Length - 2));

            return (packet);
        }


        public static ModbusRTUPacket CreateReadDigitalInputRegs(byte slaveAddress, ushort startReg, ushort numRegs)
        {
            return (CreateFunctionReadRegs(slaveAddress, (byte)ModbusRTUPacket.FunctionCodes.ReadInputStatus, startReg, numRegs));
        }

        public static ModbusRTUPacket CreateReadDigitalHoldingRegs(byte slaveAddress, ushort startReg, ushort numRegs)
        {
            return (CreateFunctionReadRegs(slaveAddress, (byte)ModbusRTUPacket.FunctionCodes.ReadCoil, startReg, numRegs));
        }

        public static ModbusRTUPacket CreateReadAnalogInputRegs(byte slaveAddress, ushort startReg, ushort numRegs)
        {
            return (CreateFunctionReadRegs(slaveAddress, (byte)ModbusRTUPacket.FunctionCodes.ReadInputRegisters, startReg, numRegs));
        }

        public static ModbusRTUPacket CreateReadAnalogHoldingRegs(byte slaveAddress, ushort startReg, ushort numRegs)
        {
            return (CreateFunctionReadRegs(slaveAddress, (byte)ModbusRTUPacket.FunctionCodes.ReadHoldingRegisters, startReg, numRegs));
        }

        /// <summary>
        /// Before encoding, startReg is reduced by 10000 until it is no more than 10000. So 30001
        /// becomes 1, while 10000 stays 10000.
        /// </summary>
        public static ModbusRTUPacket CreateFunctionReadRegs(byte slaveAddress, byte function, ushort startReg, ushort numRegs)
        {
            // Protected addresses
            while (startReg > 10000) startReg = (ushort)(startReg - 10000);

            byte[] data = new byte[4];
            data[0] = (byte)(startReg >> 8);
            data[1] = (byte)(startReg);
            data[2] = (byte)(numRegs >> 8);
            data[3] = (byte)(numRegs);

            var pkt = new ModbusRTUPacket(slaveAddress, function, data);
            return (pkt);
        }

        /// <summary>
        /// Encodes start and count like CreateFunctionReadRegs, but always uses
        /// ReadHoldingRegisters and does not reduce the start address.
        /// </summary>
        public static ModbusRTUPacket CreateFunctionReadReg(byte slaveAddress, ushort startReg, ushort numRegs)
        {
            byte[] data = new byte[4];
            data[0] = (byte)(startReg >> 8);
            data[1] = (byte)(startReg);
            data[2] = (byte)(numRegs >> 8);
            data[3] = (byte)(numRegs);

            var pkt = new ModbusRTUPacket(slaveAddress, (byte)ModbusRTUPacket.FunctionCodes.ReadHoldingRegisters, data);
            return (pkt);
        }



        /// <summary>
        /// Needs at least address, function and two CRC bytes. The payload is whatever lies between
        /// index 2 and the CRC, so a seven-byte frame yields a three-byte payload.
        /// </summary>
        public static ModbusRTUPacket FromBytes(byte[] data)
        {
            if ((data == null) || (data.Length < 4)) throw new ModbusException("Invalid byte length");

            var crcBytes = GetCRCBytes(data, 0, data.Length - 2);
            if ((crcBytes[0] != data[data.Length - 2]) || (crcBytes[1] != data[data.Length - 1]))
                throw new ModbusException("Invalid CRC");

            byte[] payload = new byte[data.Length - 4];
            Array.Copy(data, 2, payload, 0, data.Length - 4);

            var pkt = new ModbusRTUPacket(data[0], data[1], payload);
            return (pkt);
        }

        /// <summary>
        /// Computes the reflected CRC-16 used by Modbus: start at 0xFFFF, and for each bit shift
        /// right, XORing with 0xA001 when the shifted-out bit was 1. The loop treats count as an
        /// exclusive end index, so it covers message[offset] up to message[count - 1].
        /// </summary>
        private static byte[] GetCRCBytes(byte[] message, int offset, int count)
        {
            byte[] CRC = new byte[2];
            ushort i = 0xFFFF;
            byte highByte = 0xFF;
            byte lowByte = 0xFF;

            for (int Counter = offset; Counter < count; Counter++)
            {
                i ^= message[Counter];
                for (int Flag = 0; Flag < 8; Flag++)
                {
                    char CK = (char)(i & 0x01);
                    i = (ushort)((i >> 1) & 0x7FFF);
                    if (CK == 1) i ^= 0xA001;
                }
            }
            // The low byte goes at index 0 and the high byte at index 1, which is the order the
            // frame carries them in.
            CRC[1] = highByte = (byte)((i >> 8) & 0xFF);
            CRC[0] = lowByte = (byte)(i & 0xFF);
            return CRC;
        }
    }
}
