using System;
using System.Collections.Generic;
using System.Linq;

using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Annotations;
using Velsavel.Data.Types;
using System.Diagnostics;

namespace Velsavel.Products.AquaflexApp.Models
{
	/// <summary>
	/// A series containing a trace of sensor data
	/// </summary>
	public class SensorLineSeries : LineSeries, ISensorSeries
	{
		public SensorChartTrace ChartTrace { get; set; }
		public int DataIndex { get; set; }

		/// <summary>
		/// Returns this object as a OxyPlot.Series.Series object
		/// </summary>
		public Series GetSeries() { return this; }


		/// <summary>
		/// Title of series; name to be shown in explorer panel
		/// </summary>
		public new string Title
		{
			get
			{
				// This hides LineSeries.Title rather than overriding it. Code holding the object
				// as a Series reads base.Title, which the setter writes, while this getter always
				// recomposes the text from ChartTrace. With no trace it returns a single space,
				// and a trace needs a non-null Profile.
				return string.Format("{0} {1}", ChartTrace == null ? "" : ChartTrace.Profile.Name, ChartTrace == null ? "" : ChartTrace.DataTypeName);
			}
			set
			{
				base.Title = value;
			}
		}

		#region Interface ISensorSeries Members

		/// <summary>
		/// These explicit members expose OxyPlot's own properties through ISensorSeries. The axes
		/// are read-only here; only their keys can be set.
		/// </summary>
		Axis ISensorSeries.XAxis { get { return XAxis; } }
		string ISensorSeries.XAxisKey { get { return XAxisKey; } set { XAxisKey = value; } }
		Axis ISensorSeries.YAxis { get { return YAxis; } }
		string ISensorSeries.YAxisKey { get { return YAxisKey; } set { YAxisKey = value; } }
		List<DataPoint> ISensorSeries.Points { get { return Points; } }
		OxyColor ISensorSeries.Color { get { return Color; } set { Color = value; } }

		#endregion
	}

	/// <summary>
	/// A series containing an band that denotes the moisture level moisture profile limits
	/// </summary>
	public class SensorAreaSeries : AreaSeries, ISensorSeries
	{
		public SensorChartTrace ChartTrace { get; set; }
		public int DataIndex { get; set; }

		/// <summary>
		/// Returns this object as a OxyPlot.Series.Series object
		/// </summary>
		public Series GetSeries() { return this; }


		public new string Title
		{
			get
			{
				// Hides AreaSeries.Title in the same way. It shows the profile name only and is
				// empty with no trace.
				return string.Format("{0}", ChartTrace == null ? "" : ChartTrace.Profile.Name);
			}
			set
			{
				base.Title = value;
			}
		}

		#region Interface ISensorSeries Members


		Axis ISensorSeries.XAxis { get { return XAxis; } }
		string ISensorSeries.XAxisKey { get { return XAxisKey; } set { XAxisKey = value; } }
		Axis ISensorSeries.YAxis { get { return YAxis; } }
		string ISensorSeries.YAxisKey { get { return YAxisKey; } set { YAxisKey = value; } }
		List<DataPoint> ISensorSeries.Points { get { return Points; } }
		OxyColor ISensorSeries.Color { get { return Color; } set { Color = value; } }

		#endregion
	}

	/// <summary>
	/// A series containing vertical markers that are anchored to specific points of a sensor profile trace.
	///  For example: number of PAW trigger points, number of weeks in the season
	/// </summary>
	public class StaticLineAnnotation : LineAnnotation, IStaticLine
	{
		public StaticChartTrace ChartTrace { get; set; }
		public int DataIndex { get; set; }

		#region Interface IStaticLine Members

		Axis IStaticLine.YAxis { get { return YAxis; } }
		string IStaticLine.YAxisKey { get { return YAxisKey; } set { YAxisKey = value; } }

		#endregion
	}


	/// <summary>
	/// A disabled sensor series
	/// </summary>
	public class UnusedSensorSeries
	{
		public SensorChartTrace ChartTrace { get; set; }

		public UnusedSensorSeries(SensorChartTrace trace)
		{
			ChartTrace = trace;
		}
	}

	/// <summary>
	/// A chart trace bound to a sensor profile
	/// </summary>
	[ServiceStack.RuntimeSerializable]
	public class SensorChartTrace : ChartProfileTrace
	{
		/// <summary>
		/// Needed because the other constructor removes the implicit parameterless one, which the
		/// object initialisers below use.
		/// </summary>
		public SensorChartTrace()
		{
		}

		/// <summary>
		/// Copies the shared fields from Trace and derives DataTypeName from Profile, so both
		/// arguments must be non-null.
		/// </summary>
		public SensorChartTrace(ChartProfileTrace Trace, SensorProfile Profile)
		{
			Colour = Trace.Colour;
			DataIndex = Trace.DataIndex;
			Id = Trace.Id;
			Uid = Trace.Uid;
			IsLowerSensor = Trace.IsLowerSensor;
			IsSmoothed = Trace.IsSmoothed;
			this.Profile = Profile;

			// Matched on the full type name string, so a renamed data type falls through to
			// TypeShortName. For sensor data, index 0 is labelled "Moisture" and any other index
			// "Temperature".
			switch (Profile.DataType)
			{
				case "Velsavel.Data.Types.AquaflexData":
					DataTypeName = DataIndex != 0 ? "Temperature" : "Moisture";
					break;

				case "Velsavel.Data.Types.DepthData":
					// Case-sensitive prefix test; a null tag counts as depth.
					if (Profile.DataTypeTag != null && Profile.DataTypeTag.StartsWith("raingauge"))
						DataTypeName = "Raingauge";
					else
						DataTypeName = "Depth";
					break;

				default:
					DataTypeName = Profile.TypeShortName;
					break;
			}
		}

		/// <summary>
		/// The sensor profile this trace belongs to
		/// </summary>
		public SensorProfile Profile { get; set; }

		public string Grouping
		{
			// Constant, so every sensor trace falls in group "A".
			get { return "A"; }
		}

		/// <summary>
		/// Name of the kind of data shown by this trace
		/// </summary>
		public string DataTypeName { get; set; }

		/// <summary>
		/// Creates the default traces for a sensor profile
		/// </summary>
		/// <param name="p">The sensor profile</param>
		/// <returns>The traces for the profile</returns>
		public static List<SensorChartTrace> FromSensorProfile(SensorProfile p)
		{
			// Id is read through ManagementTableBase, and the cast throws if p is not one. The
			// list is never empty.
			List<SensorChartTrace> traces = new List<SensorChartTrace>();

			switch (p.DataType)
			{
				case "Velsavel.Data.Types.AquaflexData":
					// Sensor data gets two traces: DataIndex 0 "Soil" in blue and 1 "Temperature"
					// in red. Every other type gets one trace at DataIndex 0.
					traces.Add(new SensorChartTrace { Profile = p, Id = ((ManagementTableBase)p).Id, Uid = p.Uid, DataIndex = 0, Colour = "Blue", DataTypeName = "Soil" });
					traces.Add(new SensorChartTrace { Profile = p, Id = ((ManagementTableBase)p).Id, Uid = p.Uid, DataIndex = 1, Colour = "Red", DataTypeName = "Temperature" });
					break;

				case "Velsavel.Data.Types.DepthData":
					if (p.DataTypeTag != null && p.DataTypeTag.StartsWith("raingauge"))
						traces.Add(new SensorChartTrace { Profile = p, Id = ((ManagementTableBase)p).Id, Uid = p.Uid, DataIndex = 0, Colour = "Blue", DataTypeName = "Raingauge" });
					else
						traces.Add(new SensorChartTrace { Profile = p, Id = ((ManagementTableBase)p).Id, Uid = p.Uid, DataIndex = 0, Colour = "Green", DataTypeName = "Depth" });
					break;

				default:
					traces.Add(new SensorChartTrace { Profile = p, Id = ((ManagementTableBase)p).Id, Uid = p.Uid, DataIndex = 0, Colour = "Green", DataTypeName = p.TypeShortName });
					break;
			}

			return traces;
		}
	}

	/// <summary>
	/// A static chart trace
	/// </summary>
	[ServiceStack.RuntimeSerializable]
	public class StaticChartTrace : ChartProfileStaticTrace
	{
		public StaticChartTrace()
		{
		}
	}

	/// <summary>
	/// A data request for a sensor series over an inclusive date range
	/// </summary>
	public class SensorDataLoadRange
	{
		/// <summary>
		/// Arguments are stored as given; from is not checked against to.
		/// </summary>
		public SensorDataLoadRange(DateTime from, DateTime to, int insert, ISensorSeries series)
		{
			From = from;
			To = to;
			InsertIndex = insert;
			Series = series;
		}

		/// <summary>
		/// Start date of range
		/// </summary>
		public DateTime From { get; set; }
		/// <summary>
		/// End date of range
		/// </summary>
		public DateTime To { get; set; }
		/// <summary>
		/// The index at which the data will be inserted
		/// </summary>
		public int InsertIndex { get; set; }
		/// <summary>
		/// The series the data will be added to
		/// </summary>
		public ISensorSeries Series { get; set; }
	}
}
