/*
 * Extends an OxyPlot plot model into a time-series chart of sensor readings. It has one bottom
 * date axis, value axes created on demand per measurement kind, one series per sensor data index,
 * plus text notes and horizontal reference lines. A trace picks an axis tag from its data type and
 * index, the axis is made or reused by that tag, and points are read from the app database into
 * the series. Panning or zooming the date axis starts a 100 ms debounce timer that loads any
 * missing whole-day ranges on a worker thread and merges them in X order. Axis ranges and the
 * visible window are written back into ChartPreferences, and removing a series or reference line
 * returns the trace to UnusedSensorTraces and may drop its axis.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using AxisPosition = OxyPlot.Axes.AxisPosition;
using Velsavel.Data;
using Velsavel.Data.Charting;
using Velsavel.Data.Formatting;
using Velsavel.Data.Types;

namespace Velsavel.Products.AquaflexApp.Models
{

	public class ChartModel : PlotModel, INotifyPropertyChanged
	{
		/// <summary>
		/// Not-a-number leaves OxyPlot to choose the step itself; used as the minor step for the
		/// widest ranges.
		/// </summary>
		const double DateStepNone = double.NaN;

		/// <summary>
		/// Step sizes in days, the unit of OADate values on the date axis; for example 1.0/(60*24)
		/// is one minute, about 0.000694 days. The tick tables compare the visible span against
		/// these, and SetAxisScale and IsXAxisOnLatest reuse the 30 of DateStep1Month as a plain
		/// number.
		/// </summary>
		const double DateStep1Day = 1; 
		const double DateStep30Sec = 0.5/(60*24); 
		const double DateStep1Min = 1.0/(60*24);
		const double DateStep5Min = 5.0/(60*24);
		const double DateStep15Min = 15.0/(60*24);
		const double DateStep30Min = 30.0/(60*24);
		const double DateStep1Hour = 1.0/24;
		const double DateStep2Hour = 2.0/24;
		const double DateStep3Hour = 3.0/24;
		const double DateStep6Hour = 6.0/24;
		const double DateStep12Hour = 0.5;
		const double DateStep2Day = 2;
		const double DateStep3Day = 3;
		const double DateStep5Day = 3;
		const double DateStep1Week = 7;
		const double DateStep2Week = 14;
		const double DateStep1Month = 30;
		const double DateStep3Month = 92;
		const double DateStep6Month = 183;
		const double DateStep1Year = 365;

		/// <summary>
		/// The single bottom date axis, created in InitXAxis; every time-window property and range
		/// method reads or zooms it, so it must exist before Profile is set.
		/// </summary>
		DateTimeAxis xAxis;

		/// <summary>
		/// Replaced only through SetUnitConverters, which also rebuilds ChartConfig so unit and
		/// time conversion stay paired.
		/// </summary>
		public ValueUnitConverters UnitConverters { get; private set; }
        public ChartConfig ChartConfig { get; private set; }

		#region Properties

		ChartProfile _profile;
		/// <summary>
		/// Setting the profile pulls its ChartPreferences, or a fresh default through the
		/// Preferences setter when the profile is null, and zooms the date axis to the saved window
		/// only when both saved ends exist.
		/// </summary>
		public ChartProfile Profile
		{
			get { return _profile; }
			set
			{
				_profile = value;
				Preferences = _profile != null ? _profile.GetPreferences<ChartPreferences>() : null;
				if (Preferences.FromUtc.HasValue && Preferences.ToUtc.HasValue)
				{
					xAxis.Zoom(Preferences.FromUtc.Value.ToOADate(), Preferences.ToUtc.Value.ToOADate());
				}
			}
		}

		ChartPreferences _prefs;
		/// <summary>
		/// Never null once assigned: the private setter swaps null for a new default instance, so
		/// readers such as AddSensors use it without checks.
		/// </summary>
		public ChartPreferences Preferences
		{
			get
			{ 
				return _prefs; }
			private set
			{
				_prefs = value != null ? value : new ChartPreferences();
			}
		}
	
		public string Tag { get; set; }

		public bool IsSmallScreen { get; set; }

		/// <summary>
		/// Traces not currently on the chart; kept in step by Series_CollectionChanged and rebuilt
		/// from the database by UpdateUnusedSensorTraces.
		/// </summary>
		public ObservableCollection<UnusedSensorSeries> UnusedSensorTraces { get; set; }

		/// <summary>
		/// True when the view's right edge is within 30 seconds, either side, of the newest sensor
		/// timestamp; false when no trace has a timestamp. Announced through PropertyChanged after
		/// each date pan or zoom.
		/// </summary>
		public bool IsXAxisOnLatest
		{
			get
			{
				var latestDate = GetLatestDataTime();
				if (latestDate != null) 
				{
					return Math.Abs((ToUtc - latestDate.Value).TotalSeconds) < DateStep1Month;
				}
				return false;
			}
		}

		/// <summary>
		/// Visible window ends converted from the axis's OADate values; the Utc pair passes a UTC
		/// kind and the other pair the axis's time zone. ReloadChartData uses the Utc pair and the
		/// debounce timer the other.
		/// </summary>
		public DateTime FromUtc
		{
			get { return xAxis.ActualMinimum.FromOADate(DateTimeKind.Utc); }
		}
		public DateTime ToUtc
		{
			get { return xAxis.ActualMaximum.FromOADate(DateTimeKind.Utc); }
		}
		public DateTime From
		{
			get { return xAxis.ActualMinimum.FromOADate(timeZone: xAxis?.TimeZone); }
		}
		public DateTime To
		{
			get { return xAxis.ActualMaximum.FromOADate(timeZone: xAxis?.TimeZone); }
		}

		/// <summary>
		/// Typed views over the model's Series and Annotations lists, built in the constructor.
		/// </summary>
		public ObservableElementCollection<Series, ISensorSeries> SensorSeries { get; private set; }
		public ObservableElementCollection<Annotation, IStaticLine> StaticLines { get; private set; }

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		#endregion

        /// <summary>
        /// Both counts build a fresh list or query each time they are read.
        /// </summary>
        public int SensorTraceCount { get { return GetSensorSeries().Count(); } }
        public int StaticTraceCount { get { return Annotations.OfType<IStaticLine>().Count(); } }

		public ICommand SetDisplayRangeCommand { get; private set; }

		bool axesYZoomOnHover;
		/// <summary>
		/// When true, Y axes start with zoom off, so wheel or pinch over the plot zooms only the
		/// date axis until HandleMouseTouchMoveAxesZoom turns zoom on for the axes under the
		/// pointer. The setter only touches axes that exist now; axes made later read the field in
		/// CreateOrGetAxisByTag.
		/// </summary>
		public bool AxesYZoomOnHover
		{
			get { return axesYZoomOnHover; }
			set
			{
				axesYZoomOnHover = value;
				foreach(var axis in Axes.Where(q => q.Position == AxisPosition.Left || q.Position == AxisPosition.Right))
				{
					axis.IsZoomEnabled = !axesYZoomOnHover;
				}
			}
		}

        /// <summary>
        /// Chains to the parameterless constructor first so the date axis exists before the Profile
        /// setter zooms it.
        /// </summary>
        public ChartModel(ChartProfile chartProfile) : this()
        {
            Profile = chartProfile;
        }

		#region Events

		/// <summary>
		/// Both start with an empty handler, so raising them without a null check, as
		/// UpdateChartData does, does not fail when nobody has subscribed.
		/// </summary>
		public event EventHandler ChartPreferencesChanged = (d,e) => { };
		public event EventHandler ChartDataUpdated = (d,e) => { };

		#endregion

		#region Initializers

		/// <summary>
		/// Order matters: ChartConfig must exist before any sensor is added, because its
		/// TimeConverter is used there. The date axis is created while Preferences is still null,
		/// and AxesYZoomOnHover is set when only the date axis exists, so it just records the value
		/// for Y axes made later.
		/// </summary>
		public ChartModel()
		{
			UnusedSensorTraces = new ObservableCollection<UnusedSensorSeries>();

			SetUnitConverters(new ValueUnitConverters());

			InitXAxis();
			InitCommands();

			SensorSeries = new ObservableElementCollection<Series, ISensorSeries>(Series);
			StaticLines = new ObservableElementCollection<Annotation, IStaticLine>(Annotations);

			Preferences = new ChartPreferences();

			AxesYZoomOnHover = true;

			Annotations.CollectionChanged += Annotations_CollectionChanged;
			Series.CollectionChanged += Series_CollectionChanged;
		}

		#endregion

		/// <summary>
		/// Does nothing when the same instance is passed again. Otherwise it subscribes to the
		/// converter's unit changes, which retitle axes and reload all data, and builds a new
		/// ChartConfig around it with OxyPlot's timestamp conversion.
		/// </summary>
		public void SetUnitConverters(ValueUnitConverters converter)
		{
			if (UnitConverters != converter)
			{
				UnitConverters = converter;
				converter.UnitsChanged += converter_UnitsChanged;
                ChartConfig = new ChartConfig()
                {
                    UnitConverters = converter,
                    TimeConverter = new TimestampConverter(ChartConfig.OxyPlotTimestampConverter),
                };

			}
		}

		#region Public Functions

		/// <summary>
		/// Guard adds and removes on Annotations and Series against the snapshot reads in
		/// GetTextAnnotations and GetSensorSeries, which can run on worker threads during data
		/// loads.
		/// </summary>
		private object annotationsLock = new object();
		private object sensorSeriesLock = new object();

		public void AddAnnotations(IEnumerable<ChartAnnotation> items)
		{
			foreach (var item in items)
			{
				AddAnnotation(item);
			} 
		}

		/// <summary>
		/// Removes any note with the same Id and DataIndex first, so adding an edited note replaces
		/// it instead of duplicating it. The note is pinned to the Y axis of the series whose
		/// profile Id equals the note's SensorId and whose DataIndex matches; with no such series
		/// YAxisKey stays null and OxyPlot uses its default Y axis.
		/// </summary>
		public void AddAnnotation(ChartAnnotation item)
		{
			RemoveAnnotation(item);
			lock(annotationsLock)
			{
				double y = item.YPosition;


				var sensor =  GetSensorSeries().Where(q => q.ChartTrace.Profile.Id == item.SensorId && q.ChartTrace.DataIndex == item.DataIndex).FirstOrDefault();


				// Built through the chart's time converter so the X value is in the same units as
				// the series points.
				var point = Charts.CreateDataPoint(item.Timestamp, y, ChartConfig.TimeConverter);

				// Notes longer than 50 characters get 3 units of side padding instead of 10.
				var padding = item.Content.Length > 50 ? new OxyThickness(3,12,3,3) : new OxyThickness(10,12,10,10);

				var annot =new TextAnnotation() 
				{ 
					Tag = item,
					YAxisKey = sensor?.YAxisKey,
					Text = item.Content, 
					TextPosition = new DataPoint(point.X, point.Y),
					Background = OxyColors.White,
					SelectionMode = SelectionMode.Single,
					Selectable = true, 
					Layer = AnnotationLayer.AboveSeries,
					Padding = padding,
				};
				Annotations.Add(annot);
			}
			// InvalidatePlot(true) asks OxyPlot to update data as well as redraw.
			InvalidatePlot(true);
		}

		public void RemoveAnnotation(ChartAnnotation item)
		{
			// Matches on the tagged ChartAnnotation's Id and DataIndex. The filter runs over a
			// copied list, so removing from Annotations inside the loop does not disturb the
			// enumeration.
			var annotationsToRemove = GetTextAnnotations().Where(q => q.Tag is ChartAnnotation 
				&& (q.Tag as ChartAnnotation).Id == item.Id
				&& (q.Tag as ChartAnnotation).DataIndex == item.DataIndex);
			lock(annotationsLock)
			{ 
				foreach(var annotation in annotationsToRemove)
				{
					Annotations.Remove(annotation);
				}
			}
		}

		public void AddSensor(SensorChartTrace trace)
		{
			AddSensors(new[] { trace });
		}

		/// <summary>
		/// An already charted trace, same Id and DataIndex, is retitled and rebound to the new
		/// profile; a new trace gets an axis and a series. A trace whose data index has no axis tag
		/// gets no series but still counts toward the newest timestamp and the list of profiles to
		/// load.
		/// </summary>
		public void AddSensors(IEnumerable<SensorChartTrace> traces)
		{
            var newSensors = new List<Velsavel.Data.Types.SensorProfile>();
            // Newest data time over all passed traces, in the chart's X units; a trace without a
            // timestamp contributes 0.
            double maxDate = double.MinValue;

			foreach(var trace in traces)
			{
				var series = GetSensorSeries(trace);
				if (series == null)
				{
					var axis = CreateOrGetAxis(trace);
					if (axis != null)
					{
						series = CreateSensorSeries(trace, axis);

						lock(sensorSeriesLock) 
						{
							Series.Add(series.GetSeries());
						}
					}

                    // Converted through the chart's time converter so it compares directly with
                    // the axis's OADate values.
                    double newDate = trace.Profile.LatestDataTimeStamp == null ? 0 : ChartConfig.TimeConverter(trace.Profile.LatestDataTimeStamp.Value.ToSensorDataTimestampUtc());
                    if (newDate > maxDate) maxDate = newDate;
				}
                else
                {
                    series.Title = string.Format("{0} {1}", trace.Profile.Name, trace.DataTypeName);
					series.ChartTrace.Profile = trace.Profile;

                    double newDate = trace.Profile.LatestDataTimeStamp == null ? 0 : ChartConfig.TimeConverter(trace.Profile.LatestDataTimeStamp.Value.ToSensorDataTimestampUtc());
                    if (newDate > maxDate) maxDate = newDate;
                }

                newSensors.Add(trace.Profile);
			}

			// if we dont have a saved range (new chart), set visible chart area to latest data point, otherwise it might be invisible
			if (!Preferences.ToUtc.HasValue && maxDate > xAxis.ActualMaximum) 
			{
				// Only the end is given, so SetXAxisRange keeps the current span width.
				SetXAxisRange(to: maxDate.FromOADate(DateTimeKind.Utc));
			}
			else
			{
				UpdateChartDataAsync(FromUtc, ToUtc, newSensors).ContinueWith(ut => 
                {
                });
			}
		}

		/// <summary>
		/// Removal raises Series_CollectionChanged, which returns the trace to UnusedSensorTraces
		/// and drops its axis if nothing else uses it. Nothing happens when the trace is not
		/// charted.
		/// </summary>
		public void RemoveSensor(SensorChartTrace trace)
		{
			var series = GetSensorSeries(trace);
			if (series != null)
			{
				lock(sensorSeriesLock) 
				{
					Series.Remove(series as Series);
				}
			}
		}

		/// <summary>
		/// Reference lines always go on the Moisture axis, which is created if missing. Lines are
		/// matched by trace Name, so an existing name only updates height and label while a new
		/// name adds another line.
		/// </summary>
		public void AddStaticLine(StaticChartTrace trace)
		{
			var axis = CreateOrGetAxisByTag("Moisture");
			var line = GetStaticLine(trace);
			if (line == null)
			{
				var annot = new StaticLineAnnotation() 
				{
					Y = trace.YValue,
					ChartTrace = trace,
					Text = trace.Name,
					YAxisKey = axis.Key,
					Type = LineAnnotationType.Horizontal,
					Selectable = false,
					Layer = AnnotationLayer.BelowAxes,
					LineStyle = LineStyle.Solid,
					StrokeThickness = 2.5,
				};
				line = annot;

				Annotations.Add(line);
			}
			else
			{
				line.Y = trace.YValue;
				line.Text = trace.Name;
			}
		}

		/// <summary>
		/// Removal raises Annotations_CollectionChanged, which may drop the Moisture axis when no
		/// series or other line uses it.
		/// </summary>
		public void RemoveStaticLine(StaticChartTrace trace)
		{
			var line = GetStaticLine(trace);
			if (line != null)
			{
				Annotations.Remove(line as Annotation);
			}
		}

		public void UpdateStaticLine(StaticChartTrace trace)
		{
			AddStaticLine(trace);
		}

        /// <summary>
        /// Swaps in any passed profile with the same Uid, then recomputes every series title and
        /// colour and copies height and name back onto each reference line from its trace. With
        /// null or no profiles, only the titles, colours and lines are refreshed.
        /// </summary>
        public void RefreshSensorSeries(IEnumerable<SensorProfile> profiles = null)
        {
            if (profiles == null) profiles = new SensorProfile[0];

            foreach(var line in GetSensorSeries())
            {
                var newSensor = profiles.FirstOrDefault(q => q.Uid == line.ChartTrace.Uid);
                if (newSensor != null)
                {
                    line.ChartTrace.Profile = newSensor;
                }

                line.Title = GetSensorSeriesTitle(line.ChartTrace);
                line.Color = GetTraceColor(line.ChartTrace);
            }

            foreach(var staticLine in Annotations.OfType<StaticLineAnnotation>())
            {
                staticLine.Y = staticLine.ChartTrace.YValue;
                staticLine.Text = staticLine.ChartTrace.Name;
            }
        }

		/// <summary>
		/// Like RefreshSensorSeries but only rebinds profiles by Uid; titles, colours and reference
		/// lines are left as they are.
		/// </summary>
		public void UpdateTraceSensorProfiles(IEnumerable<SensorProfile> profiles = null)
		{
			if (profiles == null) profiles = new SensorProfile[0];

			foreach(var line in GetSensorSeries())
			{
				var newSensor = profiles.FirstOrDefault(q => q.Uid == line.ChartTrace.Uid);
				if (newSensor != null)
				{
					line.ChartTrace.Profile = newSensor;
				}
			}
		}

		/// <summary>
		/// Keeps the current right edge and moves the left edge back by span: for 7 days and a
		/// right edge at noon, the left edge becomes noon seven days earlier.
		/// </summary>
		public void SetXAxisSpan(TimeSpan span)
		{
			var to = xAxis.ActualMaximum.FromOADate(DateTimeKind.Utc);
			var from = to - span;
			SetXAxisRange(from, to);
		}

		/// <summary>
		/// A missing to falls back to the newest data time, then to the current UTC time. A missing
		/// from keeps the current width, so a 2-day view gives from = to minus 2 days. A from after
		/// to is clamped to to, giving a zero-width window.
		/// </summary>
		public void SetXAxisRange(DateTime? from = null, DateTime? to = null)
		{
			var oldFrom = FromUtc;
			var oldTo = ToUtc;
			if (to == null) to = GetLatestDataTime();
			if (to == null) to = DateTime.UtcNow;

			if (from == null) 
			{
				from = to.Value - (oldTo - oldFrom);
			}
			else if (from > to)
			{
				from = to;
			}

			double fromOADate = from.Value.ToOADate();
			double toOADate = to.Value.ToOADate();
			xAxis.Zoom(fromOADate, toOADate);
			// Calling the handler directly with a Pan change starts the debounced reload and the
			// IsXAxisOnLatest notice.
			OnDateAxisChanged(this, new AxisChangedEventArgs(AxisChangeTypes.Pan, fromOADate, toOADate));
			// false: redraw without asking series to update their data.
			InvalidatePlot(false);
		}

		/// <summary>
		/// Sorting nullable timestamps puts nulls first, so the last element is the newest one; the
		/// result is null when no traces are charted or none has a timestamp.
		/// </summary>
		public DateTime? GetLatestDataTime()
		{
			return GetSensorTraces().Select(q => q.Profile.LatestDataTimeStamp).OrderBy(q => q).LastOrDefault();
		}

		#endregion

		#region Get ==================================================

		/// <summary>
		/// Both getters copy under their lock and return a list the caller may enumerate while the
		/// chart changes.
		/// </summary>
		public List<TextAnnotation> GetTextAnnotations()
		{
            lock (annotationsLock)
            {
                return Annotations.OfType<TextAnnotation>().ToList();
            }
		}
		public List<ISensorSeries> GetSensorSeries()
		{
            lock (sensorSeriesLock)
            {
                return Series.OfType<ISensorSeries>().ToList();
            }
		}

		/// <summary>
		/// One entry per sensor series in Series order; several entries can share a profile when a
		/// sensor has more than one data index charted.
		/// </summary>
		public List<SensorChartTrace> GetSensorTraces()
		{
			var traces = new List<SensorChartTrace>();
			foreach (var line in GetSensorSeries())
			{
				traces.Add(line.ChartTrace);
			}
			return traces;
		}

		public List<StaticChartTrace> GetStaticLines()
		{
			var lines = new List<StaticChartTrace>();
			var annotations = Annotations.OfType<StaticLineAnnotation>();
			foreach (var line in annotations)
			{
				lines.Add(line.ChartTrace);
			}
			return lines;
		}

		/// <summary>
		/// Rebuilds UnusedSensorTraces from every sensor profile in the database, expanding each
		/// into its per-index traces and keeping those with no charted trace of the same Id and
		/// DataIndex. Returns every trace read, charted or not. It opens a database connection and
		/// runs synchronously on the caller's thread.
		/// </summary>
		public List<SensorChartTrace> UpdateUnusedSensorTraces()
		{
			UnusedSensorTraces.Clear();
			var sensorTraces = GetSensorTraces();
			var allSensorTraces = new List<SensorChartTrace>();
			using(var con = VelsavelApp.Current.OpenDbConnection())
			{
				foreach (var sensor in con.Select<Velsavel.Data.Types.SensorProfile>())
				{
					foreach (var trace in SensorChartTrace.FromSensorProfile(sensor))
					{
						allSensorTraces.Add(trace);
						var firstOrDefault = sensorTraces
							.Where(q => q.Id == trace.Id && q.DataIndex == trace.DataIndex).FirstOrDefault();
						if (firstOrDefault == null) // is not charted
						{
							UnusedSensorTraces.Add(new UnusedSensorSeries(trace));
						}
					}
				}
			}

			return allSensorTraces;
		}

		void OnChartDataUpdated()
		{
			if (ChartDataUpdated != null)
			{
				ChartDataUpdated(this, new EventArgs());
			}
		}

		void OnChartPreferencesChanged()
		{
			if (ChartPreferencesChanged != null)
			{
				ChartPreferencesChanged(this, new EventArgs());
			}
		}
		/// <summary>
		/// Series identity is the trace's Id plus DataIndex; returns null when the trace is not
		/// charted.
		/// </summary>
		ISensorSeries GetSensorSeries(SensorChartTrace trace)
		{
			return GetSensorSeries().Where(q => q.ChartTrace.Id == trace.Id
				&& q.ChartTrace.DataIndex == trace.DataIndex).FirstOrDefault();
		}

		StaticLineAnnotation GetStaticLine(StaticChartTrace trace)
		{
			return Annotations.OfType<StaticLineAnnotation>().Where(q => q.ChartTrace.Name == trace.Name).FirstOrDefault();
		}

		/// <summary>
		/// Only these two lookups feed RemoveAxisIfUnused, so text annotations on an axis do not
		/// keep it alive.
		/// </summary>
		IEnumerable<XYAxisSeries> GetSeriesOnAxis(string axisKey)
		{
			return Series.OfType<XYAxisSeries>().Where(q => q.YAxisKey == axisKey);
		}

		IEnumerable<Annotation> GetAnnotationOnAxis(string axisKey)
		{
			return Annotations.OfType<StaticLineAnnotation>().Where(q => q.YAxisKey == axisKey);
		}

		#endregion

		/// <summary>
		/// The window starts as the last 7 days ending now, and panning past now or before a fixed
		/// earliest date is blocked; the debounce timer moves AbsoluteMaximum up to now before each
		/// load.
		/// </summary>
		void InitXAxis()
		{
			var axis = new VelsavelDateTimeAxis()
			{
				Position = AxisPosition.Bottom,
				Maximum = DateTime.UtcNow.ToOADate(),
				Minimum = DateTime.UtcNow.AddDays(-7).ToOADate(),
				AbsoluteMaximum = DateTime.UtcNow.ToOADate(),
				AbsoluteMinimum = new DateTime(2001,1,1).ToOADate(),
				MajorGridlineStyle = LineStyle.Solid,
				TimeZone = TimeZoneInfo.Local,
			};
  
			// Runs only from the constructor, before Preferences is assigned, so this block does
			// not fire there; the Profile setter applies saved ends instead.
			if (Preferences != null)
			{ 
				if (Preferences.FromUtc.HasValue)
				{
					if (Preferences.ToUtc.HasValue)
					{
						axis.Zoom(Preferences.FromUtc.Value.ToOADate(), Preferences.ToUtc.Value.ToOADate());
					}
				}
			}

			axis.AxisChanged += OnDateAxisChanged;
			axis.TransformChanged += OnDateAxisTransformChanged;

			// Accepts every value, so the axis filter hides no point.
			axis.FilterFunction = v => true;

			Axes.Add(axis);

			// Assigned before the tick handler below is attached; that handler and both tick
			// tables read FromUtc and ToUtc through this field.
			xAxis = axis;
			// Recomputes tick steps and label format after zoom or reset but not pan, since
			// panning keeps the span width; IsSmallScreen picks the coarser table. Each such
			// change also raises ChartPreferencesChanged.
			axis.AxisChanged += (s, e) =>
			{
                 if (e.ChangeType == AxisChangeTypes.Pan) 
                {
                    return;
                }               
				if (IsSmallScreen)
				{
					SetXAxisRangeSmallScreen(axis);
				}
				else
				{
					SetXAxisRangeLargeScreen(axis);
				}

				OnChartPreferencesChanged();
			};
		}

		/// <summary>
		/// Maps the visible span in days to major and minor steps and a label format, using the
		/// first threshold the span fits under. Spans over one day are rounded first, so 1.4 days
		/// counts as 1 and takes the one-day branch (12-hour major, 6-hour minor), while 2.6 counts
		/// as 3. A 10-minute span is about 0.0069 days, above the 5-minute limit of 0.0035, so it
		/// gets 5-minute major and 1-minute minor ticks.
		/// </summary>
		void SetXAxisRangeSmallScreen(VelsavelDateTimeAxis axis)
		{
			// Determine total data distance and the nearest "sane" interval
   		 var totalDays = (ToUtc - FromUtc).TotalDays;

			// the max days (int) is not the actual days
			if (totalDays > 1)
			{
				totalDays = Math.Round(totalDays);
			}

		    if (totalDays <= DateStep5Min)
		    {
		        axis.MajorStep = DateStep1Min;
		        axis.MinorStep = DateStep30Sec;
		        axis.StringFormat = "dd/MM/yy HH:mm";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
			else if (totalDays <= DateStep30Min)
			{
				axis.MajorStep = DateStep5Min;
				axis.MinorStep = DateStep1Min;
				axis.StringFormat = "dd/MM/yy HH:mm";
				axis.IntervalType = DateTimeIntervalType.Manual;
				axis.MinorIntervalType = DateTimeIntervalType.Manual;
			}
		    else if (totalDays <= DateStep1Hour)
		    {
		        axis.MajorStep = DateStep15Min;
		        axis.MinorStep = DateStep5Min;
		        axis.StringFormat = "dd/MM/yy HH:mm";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
		    else if (totalDays <= DateStep6Hour)
		    {
		        axis.MajorStep = DateStep1Hour;
		        axis.MinorStep = DateStep15Min;
		        // In C# source H\\h is the format H\h: the hour without a leading zero followed by
		        // a literal h.
		        axis.StringFormat = "dd/MM/yy H\\h";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
			else if (totalDays <= DateStep12Hour)
			{
				axis.MajorStep = DateStep3Hour;
				axis.MinorStep = DateStep1Hour;
				axis.StringFormat = "dd/MM/yy H\\h";
				axis.IntervalType = DateTimeIntervalType.Manual;
				axis.MinorIntervalType = DateTimeIntervalType.Manual;
			}
			else if (totalDays <= DateStep1Day)
			{
				axis.MajorStep = DateStep12Hour;
				axis.MinorStep = DateStep6Hour;
				axis.StringFormat = "dd/MM/yy H\\h";
				axis.IntervalType = DateTimeIntervalType.Manual;
				axis.MinorIntervalType = DateTimeIntervalType.Manual;
			}
			else if (totalDays <= DateStep3Day)
			{
				axis.MajorStep = DateStep1Day;
				axis.MinorStep = DateStep12Hour;
				axis.StringFormat = "dd/MM/yy H\\h";
				axis.IntervalType = DateTimeIntervalType.Manual;
				axis.MinorIntervalType = DateTimeIntervalType.Manual;
			}
		    else if (totalDays <= DateStep1Week)
		    {
		        axis.MajorStep = DateStep3Day;
		        axis.MinorStep = DateStep1Day;
		        axis.StringFormat = "dd/MM/yy";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
		    else if (totalDays <= DateStep2Week)
		    {
		        axis.MajorStep = DateStep3Day;
		        axis.MinorStep = DateStep2Day;
		        axis.StringFormat = "dd/MM/yy";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
		    else if (totalDays < DateStep1Month)
		    {
		        axis.MajorStep = DateStep1Week;
		        axis.MinorStep = DateStep3Day;
		        axis.StringFormat = "dd/MM/yy";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
		    else if (totalDays < DateStep3Month)
		    {
		        axis.MajorStep = DateStep1Month;
		        axis.MinorStep = DateStep1Week;
		        axis.StringFormat = "dd/MM/yy";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
		    else if (totalDays < DateStep1Year)
		    {
		        axis.MajorStep = DateStep3Month;
		        axis.MinorStep = DateStep1Month;
		        axis.StringFormat = "dd/MM/yy";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
		    else 
		    {
		        // A year or more: 6-month major steps with automatic interval types and month-year
		        // labels.
		        axis.MajorStep = DateStep6Month;
		        axis.MinorStep = DateStepNone;
		        axis.StringFormat = "MMM yyyy";
		        axis.IntervalType = DateTimeIntervalType.Auto;
		        axis.MinorIntervalType = DateTimeIntervalType.Auto;
		    }
		}

		/// <summary>
		/// Same thresholds as the small-screen table but with finer steps in most bands; a one-day
		/// span gets 6-hour major and 2-hour minor ticks instead of 12 and 6.
		/// </summary>
		void SetXAxisRangeLargeScreen(VelsavelDateTimeAxis axis)
		{
			// Determine total data distance and the nearest "sane" interval
			var totalDays = (ToUtc - FromUtc).TotalDays;

    // the max days (int) is not the actual days
    if (totalDays > 1)
    {
        totalDays = Math.Round(totalDays);
    }

		    if (totalDays <= DateStep5Min)
		    {
		        axis.MajorStep = DateStep1Min;
		        axis.MinorStep = DateStep30Sec;
		        axis.StringFormat = "dd/MM/yy HH:mm";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
			else if (totalDays <= DateStep30Min)
			{
				axis.MajorStep = DateStep5Min;
				axis.MinorStep = DateStep1Min;
				axis.StringFormat = "dd/MM/yy HH:mm";
				axis.IntervalType = DateTimeIntervalType.Manual;
				axis.MinorIntervalType = DateTimeIntervalType.Manual;
			}
		    else if (totalDays <= DateStep1Hour)
		    {
		        axis.MajorStep = DateStep15Min;
		        axis.MinorStep = DateStep5Min;
		        axis.StringFormat = "dd/MM/yy HH:mm";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
		    else if (totalDays <= DateStep6Hour)
		    {
		        axis.MajorStep = DateStep1Hour;
		        axis.MinorStep = DateStep15Min;
		        axis.StringFormat = "dd/MM/yy H\\h";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
		    else if (totalDays <= DateStep12Hour)
		    {
		        axis.MajorStep = DateStep3Hour;
		        axis.MinorStep = DateStep1Hour;
		        axis.StringFormat = "dd/MM/yy H\\h";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
		    else if (totalDays <= DateStep1Day)
		    {
		        axis.MajorStep = DateStep6Hour;
		        axis.MinorStep = DateStep2Hour;
		        axis.StringFormat = "dd/MM/yy H\\h";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
		    else if (totalDays <= DateStep3Day)
		    {
		        axis.MajorStep = DateStep12Hour;
		        axis.MinorStep = DateStep6Hour;
		        axis.StringFormat = "dd/MM/yy H\\h";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
		    else if (totalDays <= DateStep1Week)
		    {
		        axis.MajorStep = DateStep1Day;
		        axis.MinorStep = DateStep12Hour;
		        axis.StringFormat = "dd/MM/yy";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
		    else if (totalDays <= DateStep2Week)
		    {
		        axis.MajorStep = DateStep2Day;
		        axis.MinorStep = DateStep12Hour;
		        axis.StringFormat = "dd/MM/yy";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
		    else if (totalDays < DateStep1Month)
		    {
		        axis.MajorStep = DateStep3Day;
		        axis.MinorStep = DateStep3Day;
		        axis.StringFormat = "dd/MM/yy";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
		    else if (totalDays < DateStep3Month)
		    {
		        axis.MajorStep = DateStep1Week;
		        axis.MinorStep = DateStep2Day;
		        axis.StringFormat = "dd/MM/yy";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
		    else if (totalDays < DateStep1Year)
		    {
		        // From three months up to a year: monthly major steps and no fixed minor step.
		        axis.MajorStep = DateStep1Month;
		        axis.MinorStep = DateStepNone;
		        axis.StringFormat = "dd/MM/yy";
		        axis.IntervalType = DateTimeIntervalType.Manual;
		        axis.MinorIntervalType = DateTimeIntervalType.Manual;
		    }
		    else 
		    {
		        axis.MajorStep = DateStep6Month;
		        axis.MinorStep = DateStepNone;
		        axis.StringFormat = "MMM yyyy";
		        axis.IntervalType = DateTimeIntervalType.Auto;
		        axis.MinorIntervalType = DateTimeIntervalType.Auto;
		    }


		}

		/// <summary>
		/// The command parameter is a day count as text; int.Parse throws on anything that is not
		/// an integer.
		/// </summary>
		void InitCommands()
		{
			SetDisplayRangeCommand = new OxyPlotCustomCommand<string>("SetDisplayRange", (item) =>
			{
				SetDisplayRange(int.Parse(item));
			}, false);

		}

		/// <summary>
		/// 0 jumps to the newest data with the current width kept; any other value shows that many
		/// days ending at the current right edge.
		/// </summary>
		void SetDisplayRange(int days)
		{
			if (days == 0)
			{
				this.SetXAxisRange();
			}
			else
			{
				this.SetXAxisSpan(new TimeSpan(days, 0, 0, 0));
			}
		}
			
		/// <summary>
		/// Builds the ordered axis tags for the profile's data type and picks the one at the
		/// trace's DataIndex. AquaflexData gives Moisture at 0 and Temperature at 1; VolumeData
		/// gives Volume then Flow; a DepthData profile whose tag starts with raingauge gets
		/// DepthRaingauge at 0 and Depth at 1. Returns null when the index is past the list,
		/// including for unlisted types, and AddSensors then skips the series.
		/// </summary>
		Axis CreateOrGetAxis(SensorChartTrace trace)
		{
			var type = trace.Profile.GetDataType();
            var index = trace.DataIndex;

            var axisTags = new List<string>();

            if (type == typeof(AnalogData))
            {
				axisTags.Add("Analog");
            }
            if (type == typeof(AquaflexData))
            {
				axisTags.Add("Moisture");
				axisTags.Add("Temperature");
            }
            if (type == typeof(DepthData) && trace.Profile.DataTypeTag != null && trace.Profile.DataTypeTag.StartsWith("raingauge") == true)
            {
				axisTags.Add("DepthRaingauge");
            }
            if (type == typeof(DepthData))
            {
				axisTags.Add("Depth");
            }
            if (type == typeof(DigitalActiveTimeData))
            {
                axisTags.Add("Time active");
            }
            if (type == typeof(DigitalStateData))
            {
                axisTags.Add("State");
            }
            if (type == typeof(TemperatureData))
            {
				axisTags.Add("Temperature");

            }
            if (type == typeof(VoltageData))
            {
				axisTags.Add("Voltage");
            }
            if (type == typeof(VolumeData))
            {
				axisTags.Add("Volume");
                axisTags.Add("Flow");
            }

			if (axisTags.Count <= index) 
			{
				return null;
			}

			var axisTag = axisTags[index];
			return CreateOrGetAxisByTag(axisTag);
		}

		/// <summary>
		/// Reuses an axis with the same Key or builds one for a known tag, taking Min and Max from
		/// saved preferences when present and otherwise the tag's defaults. Unit labels and some
		/// defaults follow the current UnitConverters; a rain axis tops out at 25 with mm and at 1
		/// otherwise.
		/// </summary>
		Axis CreateOrGetAxisByTag(string axisTag)
		{
			Axis axis = Axes.FirstOrDefault(q => q.Key == axisTag);
			// Read before creation so a saved zoom per axis is restored when the chart is rebuilt.
			ChartPreferences.AxisSetting setting = Preferences?.Axes?.FirstOrDefault(q => q.Key == axisTag);
			if (axis == null)
			{
				if (axisTag == "Analog")
				{
				    LinearAxis voltageAxis = new LinearAxis();
				    voltageAxis.Title = string.Format("{0}", L10n.Localize("Label_AxisAnalog"));
				    voltageAxis.Key = axisTag;
				    voltageAxis.Position = AxisPosition.Right;
				    voltageAxis.AbsoluteMinimum = 0;
				    voltageAxis.AbsoluteMaximum = 1024;
				    voltageAxis.Minimum = setting?.Min ?? 0;
				    voltageAxis.Maximum = setting?.Max ?? 1024;
				    voltageAxis.MinorStep = 64;
				    voltageAxis.MajorStep = 256;
				    axis = voltageAxis;
				}
				if (axisTag == "Moisture")
				{
					LinearAxis soilMoistureAxis = new LinearAxis();
				    soilMoistureAxis.Title = string.Format("{0} {1}", L10n.Localize("Label_AxisMoisture"), UnitConverters.MoistureUnit);
				    soilMoistureAxis.Key = axisTag;
				    soilMoistureAxis.Position = AxisPosition.Left;
				    soilMoistureAxis.AbsoluteMinimum = 0;
				    soilMoistureAxis.AbsoluteMaximum = 60;
				    soilMoistureAxis.Minimum = setting?.Min ?? 0;
				    soilMoistureAxis.Maximum = setting?.Max ?? 60;
				    soilMoistureAxis.MinorStep = double.NaN;
				    soilMoistureAxis.MajorStep = 5;
				    soilMoistureAxis.Layer = AxisLayer.AboveSeries;
				    soilMoistureAxis.MajorGridlineStyle = LineStyle.Solid;
				    axis = soilMoistureAxis;
				}
				if (axisTag == "DepthRaingauge")
				{
				    LinearAxis soilMoistureAxis = new LinearAxis();
				    soilMoistureAxis.Title = string.Format("{0} {1}", L10n.Localize("Label_AxisRaingauge"), UnitConverters.RainfallUnit);
				    soilMoistureAxis.Key = axisTag;
				    soilMoistureAxis.Position = AxisPosition.Right;
				    soilMoistureAxis.AbsoluteMinimum = 0;
				    soilMoistureAxis.AbsoluteMaximum = 100;
				    soilMoistureAxis.Minimum = setting?.Min ?? 0;
                    soilMoistureAxis.Maximum = setting?.Max ?? (UnitConverters.RainfallUnit == "mm" ? 25 : 1);
				    soilMoistureAxis.MinorStep = UnitConverters.RainfallUnit == "mm" ? 2 : 0.1;
				    soilMoistureAxis.MajorStep = UnitConverters.RainfallUnit == "mm" ? 10 : 0.5;
				    soilMoistureAxis.Layer = AxisLayer.BelowSeries;
				    axis = soilMoistureAxis;
				}
				if (axisTag == "Depth")
				{
				    LinearAxis depthAxis = new LinearAxis();
				    depthAxis.Title = string.Format("{0} {1}", L10n.Localize("Label_AxisDepth"), UnitConverters.DepthUnit);
				    depthAxis.Key = axisTag;
				    depthAxis.Position = AxisPosition.Right;
				    depthAxis.Minimum = setting?.Min ?? 0;
				    depthAxis.Maximum = setting?.Max ?? 200;
				    depthAxis.MinorStep =  10;
				    depthAxis.MajorStep = 50;
				    axis = depthAxis;
				}
				if (axisTag == "Time active")
				{
				    LinearAxis depthAxis = new LinearAxis();
				    depthAxis.Title = string.Format("{0}", L10n.Localize("Label_AxisTimeActive"));
				    depthAxis.Key = axisTag;
				    depthAxis.Position = AxisPosition.Right;
				    depthAxis.Minimum = setting?.Min ?? 0;
				    depthAxis.Maximum = setting?.Max ?? 200;
				    depthAxis.MinorStep =  10;
				    depthAxis.MajorStep = 50;
				    axis = depthAxis;
				}
				if (axisTag == "State")
				{
				    LinearAxis depthAxis = new LinearAxis();
				    depthAxis.Title = string.Format("{0}", L10n.Localize("Label_AxisState"));
				    depthAxis.Key = axisTag;
				    depthAxis.Position = AxisPosition.Right;
				    depthAxis.Minimum = setting?.Min ?? 0;
				    depthAxis.Maximum = setting?.Max ?? 1.5;
				    axis = depthAxis;
				}
				if (axisTag == "Temperature")
				{
				    LinearAxis temperatureAxis = new LinearAxis();
					temperatureAxis.Title = string.Format("{0} {1}", L10n.Localize("Label_AxisTemperature"), UnitConverters.TemperatureUnit);
				    temperatureAxis.Key = axisTag;
				    temperatureAxis.Position = AxisPosition.Right;
				    temperatureAxis.AbsoluteMinimum = -10;
					temperatureAxis.AbsoluteMaximum = 150; 
				    // Defaults depend on the unit: 0 to 50 with °C, 32 to 120 otherwise.
				    temperatureAxis.Minimum = setting?.Min ?? (UnitConverters.TemperatureUnit == "°C" ? 0 : 32);
				    temperatureAxis.Maximum = setting?.Max ?? (UnitConverters.TemperatureUnit == "°C" ? 50 : 120);
				    temperatureAxis.MinorStep = double.NaN;
					temperatureAxis.MajorStep = 5;
					temperatureAxis.Layer = AxisLayer.AboveSeries;
				    axis = temperatureAxis;
				}
				if (axisTag == "Voltage")
				{
				    LinearAxis temperatureAxis = new LinearAxis();
					temperatureAxis.Title = string.Format("{0} {1}", L10n.Localize("Label_AxisVoltage"), UnitConverters.VoltageUnit);
				    temperatureAxis.Key = axisTag;
				    temperatureAxis.Position = AxisPosition.Right;
				    temperatureAxis.Minimum = setting?.Min ?? 0;
				    temperatureAxis.Maximum = setting?.Max ?? 20;
					temperatureAxis.MinorStep = 2.5;
					temperatureAxis.MajorStep = 5;
				    axis = temperatureAxis;
				}
				if (axisTag == "Volume")
				{
				    LinearAxis temperatureAxis = new LinearAxis();
					temperatureAxis.Title = string.Format("{0} {1}", L10n.Localize("Label_AxisVolume"), UnitConverters.VolumeUnit);
				    temperatureAxis.Key = axisTag;
				    temperatureAxis.Position = AxisPosition.Right;
				    temperatureAxis.Minimum = setting?.Min ?? 0;
				    temperatureAxis.Maximum = setting?.Max ?? 200;
					temperatureAxis.MinorStep = 10;
					temperatureAxis.MajorStep = 50;
				    axis = temperatureAxis;
				}
				if (axisTag == "Flow")
				{
				    LinearAxis temperatureAxis = new LinearAxis();
					temperatureAxis.Title = string.Format("{0} {1}", L10n.Localize("Label_AxisFlow"), UnitConverters.FlowUnit);
				    temperatureAxis.Key = axisTag;
				    temperatureAxis.Position = AxisPosition.Right;
				    temperatureAxis.Minimum = setting?.Min ?? 0;
				    temperatureAxis.Maximum = setting?.Max ?? 50;
					temperatureAxis.MinorStep = 5;
					temperatureAxis.MajorStep = 10;
				    axis = temperatureAxis;
				}

				// Counts axes already on the same side, so the first right axis gets tier 0 and
				// the next tier 1, stacking them outward.
				int tier = Axes.Count(q => q.Position == axis.Position);
				axis.PositionTier = tier;
				// Follows AxesYZoomOnHover: with hover zoom on, the axis starts with zoom
				// disabled.
				axis.IsZoomEnabled = !axesYZoomOnHover;
				Axes.Add(axis);
			}

            // Attached on every call, including when an existing axis is returned. After a zoom or
            // reset the major step is rescaled; after any change the axis's actual range is saved
            // into Preferences.Axes under its tag, adding an entry if needed, and
            // ChartPreferencesChanged is raised.
            axis.AxisChanged += (s,e) =>
            {
                if (e.ChangeType == AxisChangeTypes.Zoom || e.ChangeType == AxisChangeTypes.Reset)
                {
                    SetAxisScale(axis);
                }

				if (Preferences != null)
				{
					var pref = Preferences.Axes.FirstOrDefault(q => q.Key == axisTag);
					if (pref == null) 
					{
						pref = new ChartPreferences.AxisSetting();
						Preferences.Axes.Add(pref);
					}

					pref.Key = axisTag;
					pref.Max = axis.ActualMaximum;
					pref.Min = axis.ActualMinimum;

					OnChartPreferencesChanged();
				}
            };

			return axis;
		}

		/// <summary>
		/// Rewrites titles with the new unit label and, for the rain and temperature axes, resets
		/// the range: rain max 25 with mm or 1 otherwise, temperature 0 to 35 with °C or 32 to 110
		/// otherwise. Analog has no unit and is left alone; keys not listed are skipped.
		/// </summary>
		void UpdateAxisTitles()
		{
			foreach (var axis in Axes)
			{
				switch (axis.Key)
				{
					case "DepthRaingauge":
						axis.Title = string.Format("{0} {1}", L10n.Localize("Label_AxisRaingauge"), UnitConverters.RainfallUnit);
						axis.Maximum = (double)(UnitConverters.RainfallUnit == "mm" ? 25 : 1);
						break;
					
                    case "Temperature":
                        axis.Title = string.Format("{0} {1}", L10n.Localize("Label_AxisTemperature"), UnitConverters.TemperatureUnit);
                        axis.Minimum = (double)(UnitConverters.TemperatureUnit == "°C" ? 0 : 32);
                        axis.Maximum = (double)(UnitConverters.TemperatureUnit == "°C" ? 35 : 110);
						break;
					case "Analog": {
						break;
					}
					case "Moisture": {
						axis.Title = string.Format("{0} {1}", L10n.Localize("Label_AxisMoisture"), UnitConverters.MoistureUnit);
						break;
					}
					case "Voltage": {
						axis.Title = string.Format("{0} {1}", L10n.Localize("Label_AxisVoltage"), UnitConverters.VoltageUnit);
						break;
					}
					case "Volume": {
						axis.Title = string.Format("{0} {1}", L10n.Localize("Label_AxisVolume"), UnitConverters.VolumeUnit);
						break;
					}
					case "Depth": {
						axis.Title = string.Format("{0} {1}", L10n.Localize("Label_AxisDepth"), UnitConverters.DepthUnit);
						break;
					}
					case "Flow": {
						axis.Title = string.Format("{0} {1}", L10n.Localize("Label_AxisFlow"), UnitConverters.FlowUnit);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Rain gauge tags get a filled area series with a partly transparent fill (alpha 180 of
		/// 255). All other traces get a line series that the tracker may interpolate, that leaves
		/// gaps undrawn and that thins segments shorter than 10 while rendering.
		/// </summary>
		private ISensorSeries CreateSensorSeries(SensorChartTrace trace, Axis axis)
		{
		    ISensorSeries series = null;

			var tag = trace.Profile.DataTypeTag;

			if (tag == "raingauge" || tag == "raingaugemanual")
			{
				series = new SensorAreaSeries()
				{ 
					ChartTrace = trace,
					Title = GetSensorSeriesTitle(trace),
					YAxisKey = axis.Key,
					Color = GetTraceColor(trace),
					LineStyle = LineStyle.Solid,
					Fill = OxyColor.FromArgb(180,30,144,255),
				};
			}
			else
			{
			    var lineSeries = new SensorLineSeries()
			    {
			        ChartTrace = trace,
			        Title = GetSensorSeriesTitle(trace),
			        YAxisKey = axis.Key,
			        Color = GetTraceColor(trace),
					CanTrackerInterpolatePoints = true,
					MinimumSegmentLength = 10,
					BrokenLineStyle = LineStyle.None,
					Selectable = false,
			    };
                series = lineSeries;
			}

			return series;
		}

		/// <summary>
		/// Rain gauge series show only the sensor name; others append the data type name, which
		/// tells the indexes of one sensor apart.
		/// </summary>
		private string GetSensorSeriesTitle(SensorChartTrace trace)
		{
			var tag = trace.Profile.DataTypeTag;
			if (tag == "raingauge" || tag == "raingaugemanual")
			{
				return string.Format("{0}", trace.Profile.Name);
			}

			return string.Format("{0} {1}", trace.Profile.Name, trace.DataTypeName);
		}


		/// <summary>
		/// Picks a major step from the visible range of a value axis: a range of 60 is over 30 and
		/// at most 100, so it gets 10; 12 gets 5; 0.8 gets 0.2. Ranges above 1000 keep their
		/// current step.
		/// </summary>
		void SetAxisScale(Axis axis)
		{
			var range = axis.ActualMaximum - axis.ActualMinimum;

			if (range <= 1)
			{
				axis.MajorStep = 0.2;
			}
			else if (range <= 5)
			{
				axis.MajorStep = 1;
			}
			else if (range <= 10)
			{
				axis.MajorStep = 2;
			}
			else if (range <= DateStep1Month)
			{
				axis.MajorStep = 5;
			}
			else if (range <= 100)
			{
				axis.MajorStep = 10;
			}
			else if (range <= 250)
			{
				axis.MajorStep = 50;
			}
			else if (range <= 1000)
			{
				axis.MajorStep = 200;
			}
		}

		/// <summary>
		/// Drops the axis with this key, and its saved setting, once no XY series and no reference
		/// line refer to it.
		/// </summary>
		void RemoveAxisIfUnused(string axisTag)
		{
			var series = GetSeriesOnAxis(axisTag);
			var annotation = GetAnnotationOnAxis(axisTag);
            if (series.Count() == 0 && annotation.Count() == 0)
            {
				var axis = Axes.FirstOrDefault(q => q.Key == axisTag);
				Axes.Remove(axis);

				if (Preferences != null && Preferences.Axes != null)
				{
					Preferences.Axes.RemoveAll(q => q.Key == axisTag);
				}
            }
		}

		/// <summary>
		/// Clears every series and refills the current UTC window on a worker task, then
		/// invalidates with a data update. A call while isUpdatingChart is set returns without
		/// doing anything.
		/// </summary>
		void ReloadChartData()
		{
			var min = FromUtc;
			var max = ToUtc;

			if (!isUpdatingChart)
			{
			    Task.Run(() =>
			    {
					isUpdatingChart = true;

					var sensors = new List<SensorProfile>();
					foreach (var line in GetSensorSeries().ToList())
                    {
						if (!sensors.Contains(line.ChartTrace.Profile)) sensors.Add(line.ChartTrace.Profile);
                        // Emptying the points makes UpdateChartData treat each series as having no
                        // data and load the full window.
                        line.Points.Clear();
                    }

					UpdateChartData(min, max, sensors);
				}).ContinueWith(task =>
				{
					isUpdatingChart = false;

					InvalidatePlot(true);
				});
			}
		}



		/// <summary>
		/// Collects each distinct profile once, since several series can share one profile, then
		/// loads for all of them.
		/// </summary>
		void UpdateChartData(DateTime from, DateTime to)
		{
			var sensors = new List<SensorProfile>();
			foreach (var line in GetSensorSeries().ToList())
			{
				if (!sensors.Contains(line.ChartTrace.Profile)) sensors.Add(line.ChartTrace.Profile);
			}
			UpdateChartData(from, to, sensors);
		}

		/// <summary>
		/// Widens the window to whole days, works out per series which parts are missing, reads
		/// those from the database and merges the points in. Runs on the caller's thread and raises
		/// ChartDataUpdated there, once per call after all profiles.
		/// </summary>
		void UpdateChartData(DateTime from, DateTime to, List<SensorProfile> sensors)
		{
			var series = GetSensorSeries().ToList();

			using(var con = VelsavelApp.Current.OpenDbConnection())
			{
				// For a window from 10:30 on one day to 14:00 two days later, the load runs from
				// that first midnight to the midnight after the last day.
				from = from.Date;
				to = to.Date.AddDays(1);
				foreach (var sensor in sensors)
				{

					var actualFrom = from;
					var actualTo = to;
					var loadRanges = new List<SensorDataLoadRange>();

					var traces = series.Where(q => q.ChartTrace.Profile.Id == sensor.Id);
						foreach (var line in traces) 
						{
							// Data covering the window strictly on both sides needs nothing. A
							// window wider on both sides loads the left part up to one second
							// before the first point and the right part from the last point. A
							// window overhanging one side loads only that side. Any other case,
							// including equal edges or no overlap, reloads the whole window and
							// relies on the merge to skip points already present.
							if (line.Points.Count == 0)
							{ 
								// The index argument is 0 for loads before existing data and the
								// current point count for loads after it.
								loadRanges.Add(new SensorDataLoadRange(actualFrom, actualTo, 0, line));
							}
							else
							{
								// load additional time before ot after if neccessary

								var existingFrom = line.Points.First().X.FromOADate(timeZone: xAxis.TimeZone);
								var existingTo = line.Points.Last().X.FromOADate(timeZone: xAxis.TimeZone);

								if (existingFrom < actualFrom && actualTo < existingTo)
								{
									// exising data is big enough
									// do nothing
								}
								else if (actualFrom < existingFrom && existingTo < actualTo)
								{
									// we want more on right and left side

									loadRanges.Add(new SensorDataLoadRange(actualFrom, existingFrom.AddSeconds(-1), 0, line));
									loadRanges.Add(new SensorDataLoadRange(existingTo, actualTo, line.Points.Count, line));
								}
								else if (actualFrom < existingFrom && existingFrom < actualTo && actualTo < existingTo)
								{
									// we want anohter part from the left to be loaded too
									// we need to load from=actualFrom.From to to=exisingFrom
									loadRanges.Add(new SensorDataLoadRange(actualFrom, existingFrom.AddSeconds(-1), 0, line));
								}
								else if (existingFrom < actualFrom && actualFrom < actualTo && existingTo < actualTo)
								{
									// we want anothe  part from the right side to be loaded
									// we niot we want to load from=existingTo to to=actualTo
									loadRanges.Add(new SensorDataLoadRange(existingTo, actualTo, line.Points.Count, line));
								}
								else 
								{
									loadRanges.Add(new SensorDataLoadRange(actualFrom, actualTo, 0, line));
								}
							}
						}
					foreach(var range in loadRanges)
					{ 
						var data = con.ListSensorRecords(sensor, range.From, range.To);
						// Points change under the plot model's SyncRoot so other code holding that
						// lock, such as rendering, does not read them mid-change.
						lock(SyncRoot)
						{
							var series_ = range.Series;
							var points = ConvertToDataPoint(sensor, data, series_.ChartTrace.DataIndex);


							// Insertion merge: the scan position carries over between points, so
							// the list stays sorted when converted points arrive in ascending X. A
							// point whose X already exists is skipped. For existing X values 1, 3,
							// 5 and new 2, 3, 6: 2 goes before 3, 3 is skipped, 6 is appended.
							var addIndex = 0;
							foreach(var point in points)
							{
								while (addIndex < series_.Points.Count && series_.Points[addIndex].X < point.X)
								{
									addIndex++; 
								}
								if (addIndex == series_.Points.Count)
								{
									series_.Points.Add(point);
								}
								else if (series_.Points[addIndex].X != point.X)
								{
									series_.Points.Insert(addIndex, point);
								}
							}
						}
					}
				}
			}
            ChartDataUpdated(this, new EventArgs());

		}

		/// <summary>
		/// Both overloads run the same load on the thread pool and hand back the task.
		/// </summary>
		Task UpdateChartDataAsync(DateTime from, DateTime to)
		{
			return Task.Run(() =>
			{
				UpdateChartData(from, to);
			});
		}

		Task UpdateChartDataAsync(DateTime from, DateTime to, List<SensorProfile> sensors)
		{
			return Task.Run(() =>
			{
				UpdateChartData(from, to, sensors);
			});
		}

		/// <summary>
		/// Copies the shared converter's output into OxyPlot DataPoints, with X in the chart's time
		/// units through ChartConfig.
		/// </summary>
		List<DataPoint> ConvertToDataPoint(SensorProfile sensor, IEnumerable<ISensorData> data, int dataIndex)
		{
			var points = new List<DataPoint>();

            foreach(var point in Charts.ConvertToDataPoint(sensor, data, dataIndex, ChartConfig))
            {
                points.Add(new DataPoint(point.X, point.Y));
            }
			
			return points;
		}

		/// <summary>
		/// Keyed by X, so when two records convert to the same X the later one wins; the initial
		/// capacity is the record count.
		/// </summary>
		Dictionary<double, DataPoint> ConvertToDataPointDic(SensorProfile sensor, IEnumerable<ISensorData> data, int dataIndex)
		{
			var dic = new Dictionary<double, DataPoint>(data.Count());

			foreach(var d in Charts.ConvertToDataPoint(sensor, data, dataIndex, ChartConfig))
			{
				dic[d.X] = new DataPoint(d.X, d.Y);
			}
			return dic;
		}

		/// <summary>
		/// With hover zoom on, enables zoom on left axes while the pointer is in the band between
		/// the outer plot-and-axis area and the inner plot area on the left, and likewise for right
		/// axes on the right. The flags make leaving a band switch zoom off once rather than on
		/// every move.
		/// </summary>
		void HandleMouseTouchMoveAxesZoom(ScreenPoint Position)
		{
			if (axesYZoomOnHover) 
			{
				if (PlotAndAxisArea.Left < Position.X && Position.X < PlotArea.Left && PlotAndAxisArea.Top < Position.Y && Position.Y < PlotAndAxisArea.Bottom)
				{
					wasInLeftAxisArea = true;
					foreach(var axis in Axes.Where(q => q.Position == AxisPosition.Left))
					{
						axis.IsZoomEnabled = true;
					}
				}
				else if (wasInLeftAxisArea)
				{
					wasInLeftAxisArea = false;
					foreach(var axis in Axes.Where(q => q.Position == AxisPosition.Left))
					{
						axis.IsZoomEnabled = false;
					}
				}

				if (PlotArea.Right < Position.X && Position.X < PlotAndAxisArea.Right && PlotAndAxisArea.Top < Position.Y && Position.Y < PlotAndAxisArea.Bottom)
				{
					wasInRightAxisArea = true;
					foreach(var axis in Axes.Where(q => q.Position == AxisPosition.Right))
					{
						axis.IsZoomEnabled = true;
					}
				}
				else if (wasInRightAxisArea)
				{
					wasInRightAxisArea = false;
					foreach(var axis in Axes.Where(q => q.Position == AxisPosition.Right))
					{
						axis.IsZoomEnabled = false;
					}
				}			
			}
		}

		bool wasInLeftAxisArea;
		bool wasInRightAxisArea;

        bool isUpdatingChart;
		/// <summary>
		/// The pending debounce delay; non-null and unfinished means a timer is already running.
		/// </summary>
		Task lastDateAxisChangedTask;

		/// <summary>
		/// At most one delay runs at a time. When it ends and the last change was under 100 ms ago,
		/// it waits again; otherwise it loads. With changes at 0 and 60 ms, the delay ends at 100
		/// ms with 40 ms elapsed, so another runs, and at 200 ms, 140 ms after the last change, the
		/// load starts. The continuation runs on the thread pool.
		/// </summary>
		void StartChartDataUpdateTimer()
		{
			if (lastDateAxisChangedTask != null && !lastDateAxisChangedTask.IsCompleted) return;

			lastDateAxisChangedTask = Task.Delay(lastDateAxisChangedTimeout);
			lastDateAxisChangedTask.ContinueWith(t =>
			{
				var delta = DateTime.UtcNow - lastDateAxisChangedTime;
				
				if (delta.TotalMilliseconds < lastDateAxisChangedTimeout) 
				{
					StartChartDataUpdateTimer();
					return;
				}

				Velsavel.Debug.Info("ChartModel Updating data from timer");

				// Reads the window in the axis time zone, and moves the absolute maximum up to now
				// so the view can pan over data newer than construction time.
				var min = From;
				var max = To;
				xAxis.AbsoluteMaximum = DateTime.UtcNow.ToOADate();

				UpdateChartData(min, max);
			});
		}

		#region Property Change Handlers

        /// <summary>
        /// Added series leave UnusedSensorTraces, matched by the same ChartTrace instance, and no
        /// match removes nothing. Removed series return to it and may take their axis with them.
        /// </summary>
        void Series_CollectionChanged(object sender, ElementCollectionChangedEventArgs<Series> e)
        {
            // remove items from unused
            foreach(var item in e.AddedItems.OfType<ISensorSeries>())
            {
                var unusedItem = UnusedSensorTraces.FirstOrDefault(q => q.ChartTrace == item.ChartTrace);
                UnusedSensorTraces.Remove(unusedItem);
            }

            foreach(var item in e.RemovedItems.OfType<ISensorSeries>())
            {
                UnusedSensorTraces.Add(new UnusedSensorSeries(item.ChartTrace));
                RemoveAxisIfUnused(item.YAxisKey);
            }
        }

		/// <summary>
		/// Only removals matter: a removed reference line may leave its axis unused.
		/// </summary>
		void Annotations_CollectionChanged(object sender, ElementCollectionChangedEventArgs<Annotation> e)
		{
			foreach(var item in e.AddedItems.OfType<IStaticLine>())
			{
			}

			foreach(var item in e.RemovedItems.OfType<IStaticLine>())
			{
				RemoveAxisIfUnused(item.YAxisKey);
			}
		}

		#endregion

		/// <summary>
		/// Relabels axes first, then reloads all data so values appear in the new unit.
		/// </summary>
		void converter_UnitsChanged(object sender, EventArgs e)
		{
			UpdateAxisTitles();
			ReloadChartData();
		}

		void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}

		#region Event Handlers

		/// <summary>
		/// Debounce wait in milliseconds, and the UTC time of the latest date-axis zoom or pan.
		/// </summary>
		int lastDateAxisChangedTimeout = 100;
		DateTime lastDateAxisChangedTime = DateTime.MinValue;

		/// <summary>
		/// Reset and other change types are ignored; zoom and pan record the time, start the
		/// debounce timer unless one is pending, and notify IsXAxisOnLatest.
		/// </summary>
		void OnDateAxisChanged(object sender, AxisChangedEventArgs e)
		{
            if (e.ChangeType == AxisChangeTypes.Zoom || e.ChangeType == AxisChangeTypes.Pan)
			{
				Velsavel.Debug.Info("ChartModel DateAxisChanged");

				lastDateAxisChangedTime = DateTime.UtcNow;

				StartChartDataUpdateTimer();

				OnPropertyChanged("IsXAxisOnLatest");
			}
		}

		void OnDateAxisTransformChanged(object sender, EventArgs e)
		{
		}

		public override void HandleTouchDelta(object sender, OxyTouchEventArgs e)
		{
			base.HandleTouchDelta(sender, e);
		}

		/// <summary>
		/// Touch and mouse moves update hover zoom before OxyPlot handles the event, so the axis
		/// under the pointer is zoomable for that same gesture.
		/// </summary>
		protected override void OnTouchDelta(object sender, OxyTouchEventArgs e)
		{
			HandleMouseTouchMoveAxesZoom(e.Position);

			base.OnTouchDelta(sender, e);
		}
		protected override void OnMouseDown(object sender, OxyMouseDownEventArgs e)
		{
			base.OnMouseDown(sender, e);
		}

		protected override void OnMouseMove(object sender, OxyMouseEventArgs e)
		{
			HandleMouseTouchMoveAxesZoom(e.Position);
			base.OnMouseMove(sender, e);
		}

		#endregion

		static Dictionary<string, OxyColor> _namedColors;

		/// <summary>
		/// Builds a name-to-colour table from the members of OxyColors whose string form mentions
		/// OxyColor, read as static fields; GetTraceColor looks names up here with case-sensitive
		/// keys.
		/// </summary>
		static ChartModel()
		{
			_namedColors = new Dictionary<string, OxyColor>();
			var t = typeof(OxyColors).GetTypeInfo();
			foreach (var c in t.DeclaredMembers)
			{
				if (c.ToString().Contains("OxyColor"))
				{
					var field = t.GetDeclaredField(c.Name);
					_namedColors.Add(c.Name, (OxyColor)field.GetValue(null));
				}
			}
		}

		/// <summary>
		/// A colour starting with # is read as hex: up to six digits are left-padded to six with
		/// full alpha added, so #F00 becomes FF000F00, while seven or eight digits are parsed as
		/// given. A name not starting with a digit is looked up in the OxyColors table. Failing
		/// both, the data type decides, with Aquaflex index 1 red and other indexes blue, unknown
		/// types black, and rain gauge tags always light blue.
		/// </summary>
		OxyColor GetTraceColor(SensorChartTrace trace)
		{
			var name = trace.Colour;
			if (!string.IsNullOrWhiteSpace(name))
			{
				if (name[0] == '#') 
				{
					name = name.Trim('#');
					// A lone # leaves nothing to parse; TryParse then fails on null and the
					// type-based colours are used.
					if (name.Length == 0) 
					{
						name = null;
					}
					else if (name.Length <= 6) 
					{
						name = "FF" + name.PadLeft(6,'0');
					}

					uint val;
					if (uint.TryParse(name, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val))
					{
						return OxyColor.FromUInt32(val);
					}
				}
				else if (!Char.IsDigit(name[0]) && _namedColors.ContainsKey(name))
				{
					return _namedColors[name];
				}
			}

			var color = OxyColors.Black;
			var type = trace.Profile.DataType;

			switch (type)
			{
				case "Velsavel.Data.Types.AquaflexData":
					if (trace.DataIndex == 1)
					{
						color = OxyColors.Red;	
					}
					else
					{
						color = OxyColors.Blue;
					}
					break;
				case "Velsavel.Data.Types.TemperatureData":
					color = OxyColors.Red;
					break;
				case "Velsavel.Data.Types.VoltageData":
					color = OxyColors.Green;
					break;
				case "Velsavel.Data.Types.DepthData":
					color = OxyColors.LightBlue;
					break;
				case "Velsavel.Data.Types.VolumeData":
					color = OxyColors.LightBlue;
					break;
				case "Velsavel.Data.Types.DigitalActiveTimeData":
					color = OxyColors.Brown;
					break;
				default:
					break;
			}

			var tag = trace.Profile.DataTypeTag;
			if (tag == "raingauge" || tag == "raingaugemanual") return OxyColors.LightBlue;

            return color;
		}


	}

}
