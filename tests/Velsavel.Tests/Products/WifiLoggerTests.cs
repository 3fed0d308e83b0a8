/*
 * Tests the Wi-Fi logger connectors against a scripted console stream that answers each command
 * line. The cases cover choosing the connector from the banner, and an error from the line
 * surfacing through the custom read. They also cover an SI95 download of a config block and a data
 * block, with its checksum check, and an SI162 download of text records under either decimal
 * separator. Both downloads must yield the same three Aquaflex records, built from one shared
 * table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Velsavel.Data.Types;
using Velsavel.Products;
using Velsavel.Products.SI162;
using Velsavel.Products.SI95;
using Xunit;

namespace Velsavel.Tests.Products
{
    public class WifiLoggerTests
    {
        const string SI95Banner = "\r\nSI.95 V3.20\r\n123456>";
        const string SI162Banner = "\r\nSI.95 V1.0 comv2\r\n654321>";

        // The logger's console: answers each command line sent to it
        static ProductConnectorTestStream Logger(Func<string, object> answer)
        {
            // Trailing carriage returns are cut off before the answer function sees a line; a
            // string or byte-array answer is sent back, and null sends nothing.
            var stream = new ProductConnectorTestStream();
            stream.LineSent = line =>
            {
                var reply = answer(line.TrimEnd('\r'));
                if (reply is string)
                    stream.SendResponse((string)reply);
                else if (reply is byte[])
                    stream.SendResponse((byte[])reply);
            };
            return stream;
        }

        [Theory]
        [InlineData(SI95Banner, typeof(SI95ProductConnector))]
        [InlineData(SI162Banner, typeof(SI162ProductConnector))]
        public void ProductLoaderPicksTheConnectorFromTheBanner(string banner, Type connectorType)
        {
            // Only an empty line is answered, with the banner, and the connector type must follow
            // from that banner alone.
            var stream = Logger(cmd => cmd == "" ? banner : null);

            IProductConnector connector;
            Assert.True(stream.TryConnectToVelsavelProduct(out connector));
            Assert.IsType(connectorType, connector);
        }

        // a line that fails under the reader
        class BrokenLine : MemoryStream
        {
            public override int Read(byte[] buffer, int offset, int count) { throw new IOException("line lost"); }
        }

        [Fact]
        public void CustomReadThrowsTheLinesError()
        {
            var connector = new ProductConnector(new BrokenLine(), "95", "SI95", "95001", "WiFi 95001", "95001");

            // The IOException from the line arrives wrapped in an AggregateException;
            // GetBaseException recovers the original.
            var error = Assert.ThrowsAny<AggregateException>(() => connector.Read(new byte[4], 0, 4, throwException: true, useCustomRead: true));
            Assert.IsType<IOException>(error.GetBaseException());
        }

        // SI95 memory: block 0 the configuration, blocks 1.. 42 records of corner, level, temperature
        static readonly DateTime LogStart = new DateTime(2024, 3, 1, 6, 0, 0);
        static readonly double[][] Records = { new[] { 14.2, 15.2, 12.5 }, new[] { 15.2, 16.2, 13.5 }, new[] { 16.2, 17.2, 14.5 } };

        static byte[] WithChecksum(byte[] data)
        {
            // The 16-bit sum of all bytes, appended high byte first; bytes adding up to 0x1234
            // append 0x12, then 0x34.
            var sum = (ushort)data.Sum(b => b);
            return data.Concat(new[] { (byte)(sum >> 8), (byte)sum }).ToArray();
        }

        static void PutBE16(byte[] b, int offset, int value)
        {
            // Writes the low 16 bits high byte first, e.g. 389 as 0x01 then 0x85.
            b[offset] = (byte)(value >> 8);
            b[offset + 1] = (byte)value;
        }

        static byte[] SI95Block(int number)
        {
            if (number == 0)
            {
                var config = new byte[64];
                PutBE16(config, 0, 2);      // total blocks
                PutBE16(config, 2, 42);     // records per block
                PutBE16(config, 4, 252);    // bytes per block
                PutBE16(config, 6, 258);    // characters per block download
                PutBE16(config, 18, 389);   // battery / 100
                // The day is an OLE Automation day number split over two 16-bit words, with the
                // high word at offset 24 and the low word at 26.
                var day = (int)LogStart.Date.ToOADate();
                PutBE16(config, 24, day >> 16);
                PutBE16(config, 26, day);
                PutBE16(config, 30, LogStart.Hour);
                PutBE16(config, 32, LogStart.Minute);
                PutBE16(config, 34, 60);    // interval minutes
                PutBE16(config, 36, Records.Length);
                PutBE16(config, 38, 1);
                return config;
            }
            var block = new byte[256];
            for (int i = 0; i < Records.Length; i++)
            {
                // Each record takes six bytes: corner and level in hundredths and temperature in
                // tenths, e.g. 14.2 as 1420 and 12.5 as 125.
                PutBE16(block, i * 6, (int)Math.Round(Records[i][0] * 100));
                PutBE16(block, i * 6 + 2, (int)Math.Round(Records[i][1] * 100));
                PutBE16(block, i * 6 + 4, (int)Math.Round(Records[i][2] * 10));
            }
            return block;
        }

        /// <summary>
        /// Answers an empty line with the banner, and DBn with the echoed command followed by block
        /// n and its checksum; with badChecksum the last check byte is inverted. Other commands get
        /// no answer.
        /// </summary>
        static object SI95Console(string cmd, bool badChecksum = false)
        {
            if (cmd == "")
                return SI95Banner;
            if (!cmd.StartsWith("DB"))
                return null;
            var block = WithChecksum(SI95Block(int.Parse(cmd.Substring(2))));
            if (badChecksum)
                block[block.Length - 1] ^= 0xFF;
            return System.Text.Encoding.ASCII.GetBytes(cmd).Concat(block).ToArray();
        }

        static void AssertRecords(IEnumerable<ISensorData> data)
        {
            var records = data.Cast<AquaflexData>().ToList();
            // Record times must step by the hour from the log start, and the values must match the
            // table after rounding to the precision they were stored with.
            Assert.Equal(Enumerable.Range(0, Records.Length).Select(i => LogStart.AddHours(i)), records.Select(r => r.DataDateTime));
            Assert.Equal(Records.Select(r => r[0]), records.Select(r => Math.Round(r.Corner, 2)));
            Assert.Equal(Records.Select(r => r[1]), records.Select(r => Math.Round(r.Level, 2)));
            Assert.Equal(Records.Select(r => r[2]), records.Select(r => Math.Round(r.Temperature, 1)));
            // Moisture is compared exactly with the value worked out from each record's level and
            // corner.
            Assert.Equal(Records.Select(r => AquaflexData.CalculateMoisture(r[1], r[0])), records.Select(r => r.Moisture));
        }

        [Fact]
        public void SI95DownloadReadsTheConfigAndDataBlocks()
        {
            var connector = new SI95ProductConnector(Logger(cmd => SI95Console(cmd)));

            var data = connector.DownloadSensorData();

            Assert.Equal("123456", connector.UID);
            AssertRecords(data);
        }

        [Fact]
        public void SI95BlockWithABadChecksumIsRefused()
        {
            var connector = new SI95ProductConnector(Logger(cmd => SI95Console(cmd, badChecksum: true)));

            // Block 1 is fetched directly, and its inverted check byte must raise
            // SI95BlockException.
            Assert.Throws<SI95ProductConnector.SI95BlockException>(() => connector.GetDataBlock(1));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SI162DownloadParsesTheDlRecords(bool decimalComma)
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // Under a decimal-comma culture the connector must still read the logger's lines,
            // which are formatted with the invariant culture and so use dots.
            if (decimalComma)
                System.Globalization.CultureInfo.CurrentCulture = Velsavel.Tests.Data.SensorDataTests.DecimalComma();
            var connector = new SI162ProductConnector(Logger(cmd =>
            {
                switch (cmd)
                {
                    case "":
                        return SI162Banner;
                    case "log read":
                        // The status text reports three records, as many as the dl first answer
                        // below lists.
                        return "log read\r\nWrite pointer: 0x0012\r\nMemory wrapped: No\r\nRecord 3 of 4032\r\n>";
                    case "dl first":
                        // A header line, then one comma-separated line per record with a 12-hour
                        // date and time, then Complete.
                        return "dl first\r\nAquaflex 654321\r\nDate,Corner,Level,Moisture,Temperature,Flags\r\n"
                            + string.Concat(Records.Select((r, i) => string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "{0:dd/MM/yyyy hh:mm tt},{1:F2},{2:F2},{3:F2},{4:F1},0\r\n", LogStart.AddHours(i), r[0], r[1], AquaflexData.CalculateMoisture(r[1], r[0]), r[2])))
                            + "Complete\r\n";
                }
                return null;
            }));

            var data = connector.DownloadSensorData();
            // The culture is set back before the assertions run.
            System.Globalization.CultureInfo.CurrentCulture = culture;

            Assert.Equal("654321", connector.UID);
            AssertRecords(data);
        }
    }
}
