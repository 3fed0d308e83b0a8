using System;

namespace Velsavel.Products.SI95
{
	/// <summary>
	/// Represents a logger configuration block in an unparsed binary format
	/// </summary>
	public class AquaflexConfigBlock
	{
		/// <summary>
		/// Gets the bytes in the block.
		/// </summary>
		/// <value>The bytes that the open block is composed of.</value>
		public byte[] Bytes { get { return blockbytes; } }
		/// <summary>
		/// Holds up to 66 bytes. Every field is big-endian: mostly 16 bits at even offsets, with a
		/// 32-bit day number at 24. Battery voltage is in hundredths, so 330 gives 3.30 V. The
		/// start date adds hour/24 and minute/1440 to the OLE Automation day number. The end date
		/// adds LogRecordsSaved × LogIntervalMinutes to the start, so 100 records × 15 gives 1500
		/// minutes. The record pointer takes BytesPerBlocks / RecordsPerBlocks as the bytes per
		/// record. With 42 records, 252 bytes, block pointer 3 and byte pointer 60 it gives 42×2 +
		/// 60/6 = 94. Either divisor being zero throws DivideByZeroException.
		/// </summary>
		private byte[] blockbytes = new byte[66];
		/// <summary>
		/// Initializes a new instance of the <see cref="Velsavel.Products.SI95.AquaflexConfigBlock"/> class.
		/// </summary>
		/// <param name="block">Block.</param>
		public AquaflexConfigBlock (byte[] block)
		{
			// The input is copied, not kept. More than 66 bytes makes CopyTo throw
			// ArgumentException. A shorter array leaves the trailing bytes zero, so fields past
			// its end read as 0. GetConfigBlock passes 64 bytes: the 66 read, minus the checksum.
			block.CopyTo (blockbytes, 0);
		}

		/// <summary>
		/// Gets the total blocks in the logger.
		/// </summary>
		/// <value>The total blocks.</value>
		public int TotalBlocks { get { return (blockbytes [0] << 8) | blockbytes [1]; } }

		/// <summary>
		/// Gets the records per blocks in the logger.
		/// </summary>
		/// <value>The records per blocks.</value>
		public int RecordsPerBlocks { get { return (blockbytes [2] << 8) | blockbytes [3]; } }

		/// <summary>
		/// Gets the total records in the logger.
		/// </summary>
		/// <value>The total records.</value>
		public int TotalRecords { get { return TotalBlocks * RecordsPerBlocks; } }

		/// <summary>
		/// Gets the size of the block in bytes.
		/// </summary>
		/// <value>The size of the block in bytes.</value>
		public int BytesPerBlocks { get { return (blockbytes [4] << 8) | blockbytes [5]; } }

		/// <summary>
		/// Gets the characters per block when downloading logged data.
		/// </summary>
		/// <value>The characters per block when downloading.</value>
		public int CharactersPerBlockDownload { get { return (blockbytes [6] << 8) | blockbytes [7]; } }

		/// <summary>
		/// Gets the minutes until next log recording.
		/// </summary>
		/// <value>The minutes until next log recording.</value>
		public int MinutesUntilNextLog { get { return (blockbytes [8] << 8) | blockbytes [9]; } }

		/// <summary>
		/// Gets the type of the product.
		/// </summary>
		/// <value>The type of the product.</value>
		public int ProductType { get { return (blockbytes [10] << 8) | blockbytes [11]; } }

		/// <summary>
		/// Gets the battery voltage as recording.
		/// </summary>
		/// <value>The battery voltage.</value>
		public double BatteryVoltage { get { return ((blockbytes [18] << 8) | blockbytes [19]) / 100.0; } }
		/// <summary>
		/// Gets the log start day.
		/// </summary>
		/// <value>The log start day.</value>
        public int LogStartDay { get { return (blockbytes [24] << 24) | (blockbytes [25] << 16) | (blockbytes [26] << 8) | (blockbytes [27]); } }

		/// <summary>
		/// Gets the log start hour.
		/// </summary>
		/// <value>The log start hour.</value>
		public int LogStartHour { get { return (blockbytes [30] << 8) | (blockbytes [31]); } }

		/// <summary>
		/// Gets the log start minute.
		/// </summary>
		/// <value>The log start minute.</value>
		public int LogStartMinute { get { return (blockbytes [32] << 8) | (blockbytes [33]); } }

		/// <summary>
		/// Gets the log recording interval in minutes.
		/// </summary>
		/// <value>The log interval in minutes.</value>
		public int LogIntervalMinutes { get { return (blockbytes [34] << 8) | (blockbytes [35]); } }
		/// <summary>
		/// Gets the number of log records saved.
		/// </summary>
		/// <value>The log records saved.</value>
		public int LogRecordsSaved { get { return (blockbytes [36] << 8) | (blockbytes [37]); } }
		/// <summary>
		/// Gets the data EEPROM block pointer.
		/// </summary>
		/// <value>The data EEPROM block pointer.</value>
		public int DataEepromBlockPointer { get { return (blockbytes [38] << 8) | (blockbytes [39]); } }
		/// <summary>
		/// Gets the data EEPROM byte pointer.
		/// </summary>
		/// <value>The data EEPROM byte pointer.</value>
		public int DataEepromBytePointer { get { return (blockbytes [40] << 8) | (blockbytes [41]); } }

		/// <summary>
		/// Gets the data EEPROM record pointer.
		/// </summary>
		/// <value>The data EEPROM record pointer.</value>
		public int DataEepromRecordPointer { get { return  ((RecordsPerBlocks*(DataEepromBlockPointer-1))+(DataEepromBytePointer/(BytesPerBlocks/RecordsPerBlocks))); } }

		/// <summary>
		/// Gets the data discontinuity flag.
		/// </summary>
		/// <value>The data discontinuity flag.</value>
		public int DataDiscontinuityFlag { get { return (blockbytes [42] << 8) | (blockbytes [43]); } }

		/// <summary>
		/// Gets the start date of the log.
		/// </summary>
		/// <value>The start date of the log.</value>
		public DateTime LogStartDate{get{return DateTime.SpecifyKind(DateTime.FromOADate (LogStartDay + LogStartHour / 24.0 + LogStartMinute / (24.0 * 60.0)),DateTimeKind.Unspecified);}}

		/// <summary>
		/// Gets the end date of the log.
		/// </summary>
		/// <value>The end date of the log.</value>
        public DateTime LogEndDate{get{return LogStartDate.AddMinutes (LogRecordsSaved * LogIntervalMinutes);}}
		
	}
}
