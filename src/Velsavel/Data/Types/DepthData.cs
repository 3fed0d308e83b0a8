using System;
using System.Linq;

namespace Velsavel.Data.Types
{
	public class DepthData : GenericSingleValueData
	{
		public string DepthToString(bool allowErrorMessage = false)
		{
			return string.Format ("{0}{1}", Math.Round(ValueUnitConverters.Default.DepthConvert (Value), 1), ValueUnitConverters.Default.DepthUnit);
		}

		public string RainfallToString(bool allowErrorMessage = false)
		{
			return string.Format ("{0}{1}", Math.Round(ValueUnitConverters.Default.RainfallConvert (Value), 2), ValueUnitConverters.Default.RainfallUnit);
		}

		public override string[] GetDataUnitsStrings ()
		{
			return new string[] {
				ValueUnitConverters.Default.DepthUnit
			};
		}

		public override string[] GetDataNameStrings ()
		{
			return new string[] {
				"Depth"
			};
		}

		/// <summary>
        /// Generates the total within the day, using UTC bounds for the query
		/// </summary>
		/// <param name="db">The database connection to use. After this call the caller should close the IDbConnection if they don't need it anymore</param>
		/// <returns>The daily total.</returns>
		public static double LoadDailyTotal(IVelsavelDbConnection db, SensorProfile sensor, DateTime? date)
        {
            // With no date, this is today's local midnight.
            DateTime datetime = date ?? DateTime.Now.Date; //Use the date supplied, otherwise default to today

			// The local day's start and end are converted to UTC, because the query bounds are in
			// UTC.
			DateTime lower = datetime.Date.ToUniversalTime();
			DateTime upper = datetime.Date.AddHours (24).ToUniversalTime();

            // Sums every record in the range, so a day with no records totals 0. Each record must
            // be a GenericSingleValueData or the cast throws.
            return db
                .ListSensorRecords(sensor, lower, upper, "Timestamp", null)
                .Cast<GenericSingleValueData>()
                .Sum(q => q.Value);
        }
	}
}
