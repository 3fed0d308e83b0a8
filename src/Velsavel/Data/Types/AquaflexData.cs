/*
 * Holds one reading of Moisture, Temperature, Level and Corner, and derives a moisture percentage
 * from Level and Corner with a soil-dependent polynomial. The static CalculateMoisture does the
 * arithmetic; the instance overload and the list routine write its result back into Moisture, and
 * MoistureToString computes it on demand with Sandy soil when Moisture is still zero.
 * CalculateMoistureWithLmCAverage walks a list in order and replaces each row's Level-minus-Corner
 * term with an average over a window of rows. Level and Corner pairs that match set sentinel
 * values are reported as status text instead of a number.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velsavel.Data.Types
{
	public class AquaflexData : SensorData
	{
		public double Moisture { get; set; }

		public double Temperature { get; set; }

		public double Level { get; set; }

		public double Corner { get; set; }

		public string MoistureToString(bool allowErrorMessage = false)
		{
			// A stored Moisture of zero triggers a Sandy recalculation that overwrites the
			// property, so a reading that really computes to zero is recalculated on every call.
			if (this.Moisture == 0)
			{
				this.CalculateMoisture (Enumerations.AquaflexSoilType.Sandy);
			}

			// Both fields equal to one of the listed values marks a status, not a reading: with
			// allowErrorMessage false the status text is returned, otherwise a zero value with the
			// unit, such as "0.0" followed by MoistureUnit.
			if (Level == 0.01 && Corner == 0.01)
			{
				//A 5 -- Damaged
				if (!allowErrorMessage)
				{
					return "Damaged";
				}
				else
				{
					return string.Format("0.0{0}", ValueUnitConverters.Default.MoistureUnit);
				}
			}
			else if (Level == 0.02 && Corner == 0.02)
			{
				//A 4 -- Low Power
				if (!allowErrorMessage)
				{
					return "Low power";
				}
				else
				{
					return string.Format("0.0{0}", ValueUnitConverters.Default.MoistureUnit);
				}
			} 
			else if (Level == 0.03 && Corner == 0.03)
			{
				//A 3 -- Corrupt data
				if (!allowErrorMessage)
				{
					return "Corrupt";
				}
				else
				{
					return string.Format("0.0{0}", ValueUnitConverters.Default.MoistureUnit);
				}
			}
			else if (Level == 0.04 && Corner == 0.04)
			{
				//S -- Software error
				if (!allowErrorMessage)
				{
					return "Read failed";
				}
				else
				{
					return string.Format("0.0{0}", ValueUnitConverters.Default.MoistureUnit);
				}
			}
			else if (Level == 99.99 && Corner == 99.99)
			{
				//S -- Software error
				if (!allowErrorMessage)
				{
					return "Read failed";
				}
				else
				{
					return string.Format("0.0{0}", ValueUnitConverters.Default.MoistureUnit);
				}
			}	


			// Normal readings pass through the shared converter and are shown with one decimal
			// place followed by the unit.
			return string.Format ("{0}{1}", ValueUnitConverters.Default.MoistureConvert (Moisture).ToString("F1"), ValueUnitConverters.Default.MoistureUnit);
		}

		public string TemperatureToString(bool allowErrorMessage = false)
		{
			// Only the two software-error pairs are checked here, so the damaged, low-power and
			// corrupt pairs still format Temperature as a number.
			if (Level == 0.04 && Corner == 0.04)
			{
				//S -- Software error
				if (!allowErrorMessage)
				{
					return "Read failed";
				}
				else
				{
					return string.Format("0.0{0}", ValueUnitConverters.Default.TemperatureUnit);
				}
			}
			else if (Level == 99.99 && Corner == 99.99)
			{
				//S -- Software error
				if (!allowErrorMessage)
				{
					return "Read failed";
				}
				else
				{
					return string.Format("0.0{0}", ValueUnitConverters.Default.TemperatureUnit);
				}
			}	

			return string.Format ("{0}{1}", ValueUnitConverters.Default.TemperatureConvert (Temperature).ToString("F1"), ValueUnitConverters.Default.TemperatureUnit);
		}

	    public override double[] ToDataValues()
        {
            // Corner comes before Level in this order, the reverse of the property declarations.
            return new double[] {Timestamp, Moisture, Temperature, Corner, Level};
        }

		public override string[] GetDataUnitsStrings ()
		{
			// One label for each value after Timestamp in ToDataValues; Corner and Level have no
			// unit.
			return new string[] {
				ValueUnitConverters.Default.MoistureUnit, 
				ValueUnitConverters.Default.TemperatureUnit,
				"",
				""
			};
		}

		public double CalculateMoisture(Enumerations.AquaflexSoilType useSoilType = Enumerations.AquaflexSoilType.Sandy, double? lmcavg = null)
		{
			// Unlike the static overloads, this one also stores the result in Moisture.
			this.Moisture = CalculateMoisture (Level, Corner, useSoilType, lmcavg);

			return this.Moisture;
		}

        public static double CalculateMoisture(AquaflexData data, Enumerations.AquaflexSoilType useSoilType = Enumerations.AquaflexSoilType.Sandy, double? lmcavg = null)
        {
            return CalculateMoisture (data.Level, data.Corner, useSoilType, lmcavg);
        }

		public static double CalculateMoisture(double level, double corner, Enumerations.AquaflexSoilType useSoilType = Enumerations.AquaflexSoilType.Sandy, double? lmcavg = null)
		{
            double moisturePercent = 0;

			double lmc;  //lower minus corner 
			// A supplied average replaces Level minus Corner; the polynomial itself always uses
			// the row's own Corner.
			if (lmcavg.HasValue)
				lmc = lmcavg.Value;
			else lmc = level - corner;

			double lp = corner; //level percent
			double lp1 = lp * lp;
			double lp2 = lp1 * lp;
			double lp3 = lp2 * lp;

			// Every soil type except Clay uses the first coefficient set. Example with Sandy,
			// Level 13, Corner 12: lmc is 1, the scale is 1 - 0.3 * 0.7 = 0.79, the polynomial
			// gives about 0.03273, and 100 * 0.79 * 0.03273 rounds to 2.59.
			if (useSoilType != Enumerations.AquaflexSoilType.Clay)
			{
				moisturePercent = 100 * (1.0 - 0.30 * (lmc - 0.30)) * (-2.282 + 0.6685 * lp - 0.07623 * (lp1)
					+ 0.003813 * (lp2) - 6.361e-05 * (lp3));
			}
			else
			{
				moisturePercent = 100 * (1.0 - 0.32 * (lmc - 0.36)) * (1.7875 - 0.3674 * lp + 0.01945 * (lp1)
					+ 5.12e-05 * (lp2) - 1.039e-05 * (lp3));
			}


			// Negative results are clamped; for example Corner 10 and Level 11 give a polynomial
			// of about -0.043, which becomes 0.
			if (moisturePercent < 0)
				moisturePercent = 0;


            return Math.Round(moisturePercent, 2);
		}

		/// <summary>
		/// Calculates the m% for the AquaflexData in the list. Since m% is a touble, the original Level
		/// and Corner should be passed as there may be a rounding error when converting back from
		/// the string representation o the data.
		/// I.E. get the AquaflexData list i.e. data.Data&lt;AquaflexData&gt;() and this method will overwrite
        /// the current Moisture field
		/// </summary>
        public static void CalculateMoistureWithLmCAverage(List<AquaflexData> dataList, int lmcAverageWindow = 24, Enumerations.AquaflexSoilType useSoilType = Enumerations.AquaflexSoilType.Sandy)
		{
			int i = 0;
            foreach (var sd in dataList)
			{
				// Window for row i: past the window size it covers the rows just before i, e.g.
				// window 24 and i 30 give rows 6 to 29; at i equal to 24 it covers rows 0 to 23;
				// below that it covers rows 0 to i.
				int start = (i > lmcAverageWindow) ? i - lmcAverageWindow : 0;
				int count = (i >= lmcAverageWindow) ? lmcAverageWindow : i + 1;

				// Rows with a zero Corner or Level keep their existing Moisture, but they still
				// contribute to other rows' averages.
				if(sd.Corner != 0 && sd.Level != 0)
				{
					double lmcAvg = CalculateLmCAverageFromList(dataList, start, count);
					sd.CalculateMoisture (useSoilType, lmcAvg);
				}

				i++;
			}
		}

		public static double CalculateLmCAverageFromList(List<AquaflexData> dataList, int start, int count)
		{
			//Calculate LmC using running average
			int end = start + count;
			double lmcAvg;

			double avgsum = 0.0, avgcnt = 0.0;
			for(; start < end; start++)
			{
				avgsum += dataList [start].Level; avgcnt += dataList [start].Corner;
			}
			// Mean Level minus mean Corner over the rows from start to start plus count; the
			// windows built above stay inside the list.
			lmcAvg = avgsum / (double)count - avgcnt / (double)count;

			return lmcAvg;
		}

		/// <summary>
		/// Calculates the Level for m%. Used for testing m%
		/// </summary>
		/// <param name="level">Level</param>
		[Obsolete("This function does not return the correct values. Need to check formula")]
		public static void CalculateLevelCorner(double mpercent, out double level, out double corner, Enumerations.AquaflexSoilType useSoilType = Enumerations.AquaflexSoilType.Sandy)
		{
			corner = 0;
			level = 0;

			if (mpercent > 99 && mpercent < 100)
			{
				//Anything above 99% means saturated
				//Lmax - C = 0 given 0.01mm constant moisture layer
				corner = mpercent - 99;
				level = mpercent - 99;
				return;
			}

			if (useSoilType == Enumerations.AquaflexSoilType.Clay)
			{
				throw new NotSupportedException ("AquaflexSoilType Clay");
			}
			else if (useSoilType == Enumerations.AquaflexSoilType.Sandy)
			{
				corner = -5.661e-07 * Math.Pow (mpercent, 4) + 0.0001039 * Math.Pow (mpercent, 3) + -0.0070755 * Math.Pow (mpercent, 2) + 0.3031 * mpercent + 11.196;
				level = corner + 1;
			}
			else
			{
				throw new NotSupportedException ("AquaflexSoilType Unknown");
			}
		}

	}
}
