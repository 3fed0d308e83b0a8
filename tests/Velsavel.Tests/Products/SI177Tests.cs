/*
 * Builds raw little-endian byte images of the logger's log record, system details and analog
 * configuration, and checks that the decoding types read them back into values. Fields are placed
 * at fixed offsets with PutLE. The assertions spell out each field's scaling, such as hundredths
 * for corner and level, tenths for temperature, and nibble-joined analog and digital counts.
 */
using System;
using Velsavel.Data.Enumerations;
using Velsavel.Data.Types;
using Velsavel.Products.SI177;
using Xunit;

namespace Velsavel.Tests.Products
{
    public class SI177Tests
    {
        const uint Time = 1709272800; // 2024-03-01 06:00 UTC

        /// <summary>
        /// Writes the low size bytes of value, least significant first. Negative values come out in
        /// two's complement, so -35 in two bytes is 0xDD, 0xFF.
        /// </summary>
        static void PutLE(byte[] b, int offset, long value, int size)
        {
            for (int i = 0; i < size; i++)
                b[offset + i] = (byte)(value >> (8 * i));
        }

        [Fact]
        public void LogRecordIsDecodedFromItsBytes()
        {
            var b = new byte[20];
            PutLE(b, 0, Time, 4);
            PutLE(b, 4, 1420, 2);  // Aquaflex 1 corner x 100
            PutLE(b, 6, 1520, 2);  // level x 100
            PutLE(b, 8, -35, 2);   // temperature x 10
            b[16] = 0x34;          // analog low byte
            b[17] = 0x56;          // digital low byte
            b[18] = 0x12;          // digital high nibble, analog high nibble
            b[19] = 0x10 | 0x04;   // Aquaflex 1 sandy, analog on

            var log = ble_af_Log.FromBytes(b);
            var af = log.Aquaflex1Data(AquaflexSoilType.Sandy);

            Assert.Equal((int)Time, af.Timestamp);
            Assert.Equal(14.2, af.Corner, 6);
            Assert.Equal(15.2, af.Level, 6);
            Assert.Equal(-3.5, af.Temperature, 6);
            Assert.Equal(AquaflexData.CalculateMoisture(15.2, 14.2), af.Moisture);
            Assert.True(log.Aquaflex1Enabled && log.AnalogEnabled);
            Assert.False(log.Aquaflex2Enabled || log.DigitalEnabled);
            // The analog count is 0x234, built from byte 16 with its high nibble taken from byte
            // 18. AnalogData(-1, 5) must return 0x234 × 5 × 0.1, which is 564 × 0.5 = 282.
            Assert.Equal(0x234 * 5 * 0.1, log.AnalogData(-1, 5).Value, 6);
            // The digital count 0x156 joins byte 17 with the other nibble of byte 18.
            // RaingaugeData(0, 0.2) must return 342 × 0.2 = 68.4.
            Assert.Equal(0x156 * 0.2, log.RaingaugeData(0, 0.2).Value, 6);
        }

        [Fact]
        public void SystemDetailsAreDecodedFromTheirBytes()
        {
            var b = new byte[24];
            // The first field is 60 seconds later than the second. The last-log time checked below
            // is the second field, at offset 4, converted to local time.
            PutLE(b, 0, Time + 60, 4);
            PutLE(b, 4, Time, 4);
            PutLE(b, 8, 3890, 2);
            PutLE(b, 10, 12, 2);
            for (int i = 0; i < 5; i++)
                b[12 + i] = (byte)"88177"[i];
            // Bytes 20 to 22 hold the digits 1, 0 and 2, which the decoder must present as version
            // 1.02.
            b[20] = (byte)'1';
            b[21] = (byte)'0';
            b[22] = (byte)'2';

            var details = ble_af_systemdetails_t.FromBytes(b);

            Assert.Equal("88177", details.serial);
            Assert.Equal("1.02", details.version);
            Assert.Equal(3890, details.batterymv);
            Assert.Equal(12, details.logcount);
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(Time).LocalDateTime, details.LastLogDateTimeLocal);
        }

        [Theory]
        [InlineData(0.25, 25, -2)]
        [InlineData(150000.0, 15, 4)]
        public void AnalogScalingSurvivesTheRoundTripThroughBytes(double multiplier, short raw, sbyte power)
        {
            // Setting ConvertedValueMultiplier splits it into a raw short and a power of ten: 0.25
            // becomes 25 × 10^-2 and 150000 becomes 15 × 10^4, matching the inline data.
            var config = new ble_af_analogconfig_t { SensorType = ble_af_analogconfig_t.ble_af_airtempconfig_t_SensorType.Analog, Forced = true, ConvertedValueMultiplier = multiplier };
            Assert.Equal(raw, config.ValueMultiplier);
            Assert.Equal(power, config.ValueScaler);

            var read = ble_af_analogconfig_t.FromBytes(config.ToBytes());

            Assert.Equal(ble_af_analogconfig_t.ble_af_airtempconfig_t_SensorType.Analog, read.SensorType);
            Assert.True(read.Forced);
            // Compared to nine decimals, because the value rebuilt from raw and power after the
            // byte round trip can differ from the original double in its last bits.
            Assert.Equal(multiplier, read.ConvertedValueMultiplier, 9);
        }
    }
}
