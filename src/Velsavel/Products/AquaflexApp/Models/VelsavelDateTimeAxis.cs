using System;

using OxyPlot;
using OxyPlot.Axes;

namespace Velsavel.Products.AquaflexApp.Models
{
	/// <summary>
	/// Override of OxyPlot's DateTimeAxis to make it display dates with timezones correctly
	/// </summary>
	public class VelsavelDateTimeAxis : DateTimeAxis
	{
		/// <summary>
		/// Make it format dates correctly
		/// </summary>
		/// <param name="x"></param>
		/// <returns></returns>
		protected override string FormatValueOverride(double x)
		{
			// x is an axis value in days, turned into a DateTime before any time-zone shift.
			var time = DateTimeAxis.ToDateTime(x);
			if (TimeZone != null)
			{
				time = TimeZoneInfo.ConvertTime(time, TimeZone);
			}

			var actualStringFormat = ActualStringFormat;
			if (actualStringFormat == null)
			{
				// Without a format this uses the current culture's short date pattern, not
				// ActualCulture.
				return time.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
			}

			int week = GetWeek(time);

			// "ww" must be replaced before "w", or week 5 would come out as "55" instead of "05".
			// A single "w" becomes "5".
			actualStringFormat = actualStringFormat.Replace("ww", week.ToString("00"));
			actualStringFormat = actualStringFormat.Replace("w", week.ToString(System.Globalization.CultureInfo.InvariantCulture));

			return time.ToString(actualStringFormat, ActualCulture);
		}

		int GetWeek(DateTime date)
		{
			return ActualCulture.Calendar.GetWeekOfYear(date, this.CalendarWeekRule, this.FirstDayOfWeek);
		}

		/// <summary>
		/// Override tick values
		/// </summary>
		/// <param name="majorLabelValues"></param>
		/// <param name="majorTickValues"></param>
		/// <param name="minorTickValues"></param>
		public override void GetTickValues(out System.Collections.Generic.IList<double> majorLabelValues, out System.Collections.Generic.IList<double> majorTickValues, out System.Collections.Generic.IList<double> minorTickValues)
		{
			// Every major tick also gets a label.
			var minorStep = ActualMinorStep;
			var majorStep = ActualMajorStep;
			minorTickValues = CreateTickValues(ActualMinimum, ActualMaximum, minorStep);
			majorTickValues = CreateTickValues(ActualMinimum, ActualMaximum, majorStep);
			majorLabelValues = majorTickValues;
		}

		/// <summary>
		/// Make tick values consider the timezone
		/// </summary>
		/// <param name="from"></param>
		/// <param name="to"></param>
		/// <param name="step"></param>
		/// <param name="maxTicks"></param>
		/// <returns></returns>
		protected override System.Collections.Generic.IList<double> CreateTickValues(double from, double to, double step, int maxTicks = 1000)
		{
			// Moves the range into the time zone so the base method places ticks on round local
			// times, then moves each tick back. With a +12 h offset (0.5 days), a tick at local
			// midnight lands 0.5 days earlier on the axis.
			if (this.TimeZone != null)
			{
				var start = DateTimeAxis.ToDateTime(from);
				var inTimeZone = TimeZoneInfo.ConvertTime(DateTimeAxis.ToDateTime(from), this.TimeZone);
				// The offset is measured once, at the start of the range.
				var offset = inTimeZone - start;
				var items = new System.Collections.Generic.List<double>(base.CreateTickValues(from + offset.TotalDays, to + offset.TotalDays, step, maxTicks));
				for (int i = 0; i < items.Count; i++)
				{
					items[i] -= offset.TotalDays;
				}

				return items;
			}

			return base.CreateTickValues(from, to, step, maxTicks);
		}
	}
}
