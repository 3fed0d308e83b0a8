/*
 * Stores one status report per row, with an auto-incremented indexed Id and mostly nullable
 * fields. Sensor readings are kept as a single JSON string in SensorsText. SetSensors writes that
 * string, and GetSensors reads it back with the same element type.
 */
using System;
using System.Collections.Generic;
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Cyvevo
{
	public class CyvevoStationReport
	{
		[Index]
		[AutoIncrement]
        public int Id { get; set; }

		public DateTime? Created { get; set; }

		public int? LastUploadTimeStamp { get; set; }

		public int? LastReadingTimeStamp { get; set; }

		public int? StationId { get; set; }

		public int? NetworkId { get; set; }

		public string Name { get; set; }

		public string Serial { get; set; }

		public string HardwareSerial { get; set; }

		public string NetworkName { get; set; }

		public string NetworkCode { get; set; }

		public string NetworkNumber { get; set; }


		public string NetworkAddress { get; set; }

		public string NetworkRSSI { get; set; }

		public int? BatteryLevelmV { get; set; }

		public int? PowerState { get; set; }

		public string FirmwareVersion { get; set; }

		public string RadioVersion { get; set; }

		public string SensorsText { get; set; }

		/// <summary>
		/// [0]-Good, [1]-Fair, [2]-Poor 
		/// </summary>
		public int ReportLevel { get; set; }

		public string ReportText { get; set; }

		public bool IsActive { get; set; }

		public bool IsLogging { get; set; }

		public bool IsIgnored { get; set; }

		/// <summary>
		/// Ignore keeps this property out of the table mapping, so it is neither written to nor
		/// read from the table.
		/// </summary>
		[Ignore]
		public int? IncidentId { get; set; }

		[Ignore]
		public string IncidentDescription { get; set; }


		public void SetSensors<T>(List<T> readings)
		{
			SensorsText = ServiceStack.Text.JsonSerializer.SerializeToString<List<T>>(readings);
		}

		/// <summary>
		/// When deserialization gives null, this returns an empty list instead, so callers can
		/// enumerate the result without a null check.
		/// </summary>
		public List<T> GetSensors<T>()
		{
			var list = ServiceStack.Text.JsonSerializer.DeserializeFromString<List<T>>(SensorsText);

			if (list == null)
			{
				list = new List<T>();
			}

			return list;
		}
	}
}
