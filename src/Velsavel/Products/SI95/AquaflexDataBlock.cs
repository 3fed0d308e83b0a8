using System;
using System.Collections.Generic;

namespace Velsavel.Products.SI95
{
	/// <summary>
	/// Aquaflex data block fault.
	/// Represents a fault or a warning
	/// </summary>
	public class AquaflexDataBlockFault
	{
		/// <summary>
		/// Gets or sets the block number in which the fault ocurred.
		/// </summary>
		/// <value>The block number.</value>
		public int BlockNumber { get; set; }
		/// <summary>
		/// Gets or sets the record number in which the fault occurred.
		/// </summary>
		/// <value>The record number.</value>
		public int RecordNumber { get; set; }
		/// <summary>
		/// Gets or sets the fault flags.
		/// </summary>
		/// <value>The flags.</value>
		public UInt16 Flags { get; set; }

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents the current <see cref="Velsavel.Products.SI95.AquaflexDataBlockFault"/>.
		/// </summary>
		/// <returns>A <see cref="System.String"/> that represents the current <see cref="Velsavel.Products.SI95.AquaflexDataBlockFault"/>.</returns>
		public override string ToString ()
		{
			// Only bits 1, 2, 32 and 64 are named. Other set bits, including 16, add nothing, and
			// no named bit gives an empty string. Flags 33 gives "Bad reading and cold start".
			var s = String.Empty;
			if (((this.Flags) & (UInt16)1) > 0) {
				s += s.Length==0?"Bad reading":" and bad reading";
			}
			if (((this.Flags) & (UInt16)2) > 0) {
				s += s.Length==0?"Low power":" and low power";
			}
			if (((this.Flags) & (UInt16)32) > 0) {
				s += s.Length==0?"Cold start":" and cold start";
			}
			if (((this.Flags) & (UInt16)64) > 0) {
				s += s.Length==0?"Default interval loaded":" and default interval loaded";
			}
			return s;
		}
	}

	/// <summary>
	/// Aquaflex logger data block.
	/// This class represents a parsed block of records downloaded from an Aquaflex logger.
	/// </summary>
	public class AquaflexDataBlock
	{
		List<AquaflexRecord> _records;
		/// <summary>
		/// Gets a list of the records in the block.
		/// </summary>
		/// <value>The list of records.</value>
		public IEnumerable<AquaflexRecord> Records { get { return _records; } }

		/// <summary>
		/// Gets or sets the faults present in this block.
		/// </summary>
		/// <value>The faults.</value>
		public List<AquaflexDataBlockFault> Faults { get; set; }

		/// <summary>
		/// Gets or sets the warnings present in this block.
		/// </summary>
		/// <value>The warnings.</value>
		public List<AquaflexDataBlockFault> Warnings { get; set; }

		/// <summary>
		/// Gets the bytes in the block.
		/// </summary>
		/// <value>The bytes that the open block is composed of.</value>
		public byte[] Bytes { get { return blockbytes; } }
		/// <summary>
		/// Fixed at 256 bytes; a longer input makes CopyTo throw.
		/// </summary>
		private byte[] blockbytes = new byte[256];
		/// <summary>
		/// Initializes a new instance of the <see cref="Velsavel.Products.SI95.AquaflexDataBlock"/> class.
		/// </summary>
		/// <param name="block">Block.</param>
		public AquaflexDataBlock (byte[] block)
		{
			block.CopyTo (blockbytes, 0);
			// Both lists must exist before processRecordBlock runs, since it adds to them.
			Faults = new List<AquaflexDataBlockFault> ();
			Warnings = new List<AquaflexDataBlockFault> ();
			_records = processRecordBlock (block);
		}

		/// <summary>
		/// Gets a consecutive range of data records in the block.
		/// </summary>
		/// <returns>The records.</returns>
		/// <param name="from">The index of the record from which the result is started.</param>
		/// <param name="count">The number of records in the result.</param>
		public IEnumerable<AquaflexRecord> GetRecords(int from=0, int count=42){
			// Construction always produces exactly 42 records, so from + count past 42 makes
			// GetRange throw ArgumentException.
			return _records.GetRange (from, count);
		}

		/// <summary>
		/// Gets a value indicating whether this instance has faults.
		/// </summary>
		/// <value><c>true</c> if this instance has faults; otherwise, <c>false</c>.</value>
		public bool HasFaults { get {return (Faults != null && Faults.Count > 0); } }
		/// <summary>
		/// Gets a value indicating whether this instance has warnings.
		/// </summary>
		/// <value><c>true</c> if this instance has warnings; otherwise, <c>false</c>.</value>
		public bool HasWarnings { get {return (Warnings != null && Warnings.Count > 0); } }

		/// <summary>
		/// Each record is 6 bytes: corner and level as big-endian 16-bit values, then temperature
		/// from byte 4 masked with 0x8F plus byte 5. 42 records use bytes 0–251, so a block shorter
		/// than 252 bytes throws IndexOutOfRangeException.
		/// </summary>
		List<AquaflexRecord> processRecordBlock(byte[] block,int count=42){
			var l = new List<AquaflexRecord> ();
			for (int i = 0; i < count*6; i+=6) {
				int corner = ((block [i] << 8) | block [i + 1]);
				int level=((block [i +2] << 8) | block [i +3]);
				int temp = ((0x8f & block [i+4]) << 8) | (block [i+5]);
				// Bits 0x70 of byte 4 hold the fault and are inverted when bit 0x80 is set. Byte
				// 0x25 gives 0x20; byte 0x85 gives 0x70.
				int fault = (block [i + 4] & 0x80) > 0 ? (0x70 & ~block [i + 4]) : (0x70 & block [i+4]);

				l.Add (new AquaflexRecord(){Corner=(short)corner,Level=(short)level,Temperature=(short)temp});

				// Equal corner and level of 1, or of 2, add a warning with flags 1 or 2.
				// RecordNumber is the 0-based index within this block; BlockNumber stays 0.
				if(level==0x001 && corner==0x001){
					Warnings.Add (new AquaflexDataBlockFault{Flags=1,RecordNumber=(i/6)});
				}
				if(level==0x002 && corner==0x002){
					Warnings.Add (new AquaflexDataBlockFault{Flags=2,RecordNumber=(i/6)});
				}
				if((fault) > 0) {
					Faults.Add (new AquaflexDataBlockFault{Flags=((UInt16)(fault)),RecordNumber=(i/6)});
				}
			}

			return l;
		}

	}

	/// <summary>
	/// An Aquaflex logger record.
	/// </summary>
	public class AquaflexRecord{
		/// <summary>
		/// Gets or sets the corner (low) readings.
		/// </summary>
		/// <value>The corner.</value>
		public short Corner { get; set; }
		/// <summary>
		/// Gets or sets the level (high) readings.
		/// </summary>
		/// <value>The level.</value>
		public short Level { get; set; }
		/// <summary>
		/// Gets or sets the temperature readings.
		/// </summary>
		/// <value>The temperature.</value>
		public short Temperature { get; set; }
    }

}
