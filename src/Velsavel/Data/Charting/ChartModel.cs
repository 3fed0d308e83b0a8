/*
 * Builds a chart description from a stored chart profile or a single sensor profile. The
 * ChartProfile overload of PopulateFromProfile does all the work: it resolves each trace to a
 * sensor profile, picks the time window, loads or accepts readings, turns them into sorted points
 * through Charts.ConvertToDataPoint, and groups series onto shared Y axes. The SensorProfile
 * overloads wrap the sensor in a temporary ChartProfile and forward to it. The
 * DataMin/DataMaxSeconds fields are only widened across series and calls, never reset here.
 * FindUnmatchedSeries compares candidate series against the current SensorSeries.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Velsavel.Data.Types;

namespace Velsavel.Data.Charting
{
    public class ChartModel
    {
        public int? ChartId { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Time Zone UTC offset in seconds
        /// </summary>
        public double TZUtcOffSet { get; set; }

        /// <summary>
        /// Y values begin at this timestamp. Axis X starts at (DataMinSeconds - TZUtcOffSet)
        /// </summary>
        public double DataMinSeconds { get; set; }

        /// <summary>
        /// Y values end at this timestamp. Axis X ends at (DataMaxSeconds - TZUtcOffSet)
        /// </summary>
        public double DataMaxSeconds { get; set; }

        /// <summary>
        /// This is the time span of X axis from start to finish, including spaces before and after Y values.
        /// </summary>
        public double DataMaxSecondsSpan { get; set; }

        /// <summary>
        /// Copied from the chart preferences at the end of PopulateFromProfile; false when the
        /// profile has no preferences.
        /// </summary>
        public bool Use9amTemperature { get; set; }

        public List<ChartAxisModel> YAxes { get; set; }

        public List<ChartSensorSeriesModel> SensorSeries { get; set; }

        public List<ChartStaticSeriesModel> StaticSeries { get; set; }

        /// <summary>
        /// Lists start empty so FindUnmatchedSeries and callers can enumerate them before any
        /// population.
        /// </summary>
        public ChartModel()
        {
            YAxes = new List<ChartAxisModel>();
            SensorSeries = new List<ChartSensorSeriesModel>();
            StaticSeries = new List<ChartStaticSeriesModel>();
        }

        /// <summary>
        /// Flattens every profile into its series with ToSensorSeries and defers to the series
        /// overload; an empty input yields an empty list.
        /// </summary>
        public List<ChartSensorSeriesModel> FindUnmatchedSeries(IEnumerable<SensorProfile> sprofiles)
        {
            var list = new List<ChartSensorSeriesModel>();
            foreach (var profile in sprofiles)
            {
                list.AddRange(profile.ToSensorSeries());
            }
            return FindUnmatchedSeries(list);
        }

        /// <summary>
        /// A candidate matches only when both Uid and DataSetIndex agree. Example: if the chart
        /// holds a two-series sensor's index 0 only, its index 1 series is returned. Unmatched
        /// duplicates in the input are returned once per occurrence.
        /// </summary>
        public List<ChartSensorSeriesModel> FindUnmatchedSeries(IEnumerable<ChartSensorSeriesModel> seriesToMatch)
        {
            var list = new List<ChartSensorSeriesModel>();
            foreach (var series in seriesToMatch)
            {
                var findMatch = SensorSeries.FirstOrDefault(q => q.Uid == series.Uid
                                                                && q.DataSetIndex == series.DataSetIndex);
                if (findMatch == null)
                {
                    list.Add(series);
                }
            }
            return list;
        }
        
        /// <summary>
        /// Rebuilds axes, series and static lines without reading sensor records, so no points are
        /// set on the series; the database is still used to resolve trace profiles.
        /// </summary>
        public void PopulateFromProfileNoData(IVelsavelDbConnection db, ChartProfile chartProfile)
        {
            PopulateFromProfile(db, chartProfile, null, null, false, null, null);
        }

        public void PopulateFromProfile(IVelsavelDbConnection db, SensorProfile sensorProfile
            , DateTime? from = null, DateTime? to = null, bool loadData = true
            , ChartConfig config = null)
        {
            ChartProfile chartProfile = new ChartProfile { Name = sensorProfile.Name };
            // DataIndex counts 0, 1, … in ToSensorSeries order, so indexing ToSensorSeries by
            // trace.DataIndex later returns the same series.
            int dataIndex = 0;
            foreach (var s in sensorProfile.ToSensorSeries())
            {
                chartProfile.AddSensorTrace(new ChartProfileTrace
                {
                    DataIndex = dataIndex++,
                    Uid = s.Uid,
                    Colour = s.Colour
                });
            }
            // Enabled limits are copied onto the temporary profile so they come out as
            // StaticSeries.
            AddStaticLinesFromSensorProfile(chartProfile, sensorProfile);
            PopulateFromProfile(db, chartProfile, from, to, loadData, config, null);
        }

        /// <summary>
        /// Uses caller-supplied readings instead of querying; loadData is false, so the database is
        /// only used to resolve trace profiles. The readings are keyed by this sensorProfile.
        /// </summary>
        public void PopulateFromProfile(IVelsavelDbConnection db, SensorProfile sensorProfile, List<ISensorData> sensorData
            , ChartConfig config = null)
        {
            ChartProfile chartProfile = new ChartProfile { Name = sensorProfile.Name };
            int dataIndex = 0;
            foreach (var s in sensorProfile.ToSensorSeries())
            {
                chartProfile.AddSensorTrace(new ChartProfileTrace
                {
                    DataIndex = dataIndex++,
                    Uid = s.Uid,
                    Colour = s.Colour
                });
            }
            AddStaticLinesFromSensorProfile(chartProfile, sensorProfile);
            
            Dictionary<SensorProfile, List<ISensorData>> profilesAndData = new Dictionary<SensorProfile, List<ISensorData>>();
            profilesAndData.Add(sensorProfile, sensorData);
            PopulateFromProfile(db, chartProfile, null, null, false, config, profilesAndData);
        }

        /// <summary>
        /// Main builder. Supplied data in profilesAndData takes priority over loading; results
        /// replace YAxes, SensorSeries and StaticSeries in one assignment at the end.
        /// </summary>
        public void PopulateFromProfile(IVelsavelDbConnection db, ChartProfile chartProfile
            , DateTime? from = null, DateTime? to = null, bool loadData = true
            , ChartConfig config = null, Dictionary<SensorProfile, List<ISensorData>> profilesAndData = null)
        {
            // Maps each trace to its profile and doubles as a cache, so several traces of one
            // sensor need one database lookup.
            var sources = new Dictionary<ChartProfileTrace, SensorProfile>();
            
            if (profilesAndData == null)
            {
                profilesAndData = new Dictionary<SensorProfile, List<ISensorData>>();
            }

            var preferences = chartProfile.GetPreferences<ChartPreferences>();
            var chartTraces = chartProfile.GetSensorTraces();

            // Uses the zone's standard offset (BaseUtcOffset), so daylight saving is not included;
            // 0 without a config or zone.
            TZUtcOffSet = config != null && config.LocalTimeZoneInfo != null ? config.LocalTimeZoneInfo.BaseUtcOffset.TotalSeconds : 0;

            foreach (var trace in chartTraces)
            {
                if (!sources.ContainsKey(trace))
                {
                    // Traces without a Uid match by Id, others by Uid, first among profiles
                    // already resolved.
                    var profile = string.IsNullOrEmpty(trace.Uid) ?
                        sources.Values.FirstOrDefault(q => q.Id == trace.Id) : 
                        sources.Values.FirstOrDefault(q => q.Uid == trace.Uid);

                    if (profile == null)
                    {
                        profile = string.IsNullOrEmpty(trace.Uid) ?
                            db.Select<SensorProfile>(q => q.Id == trace.Id).FirstOrDefault() :
                            db.Select<SensorProfile>(q => q.Uid == trace.Uid).FirstOrDefault();
                    }
                    // A trace whose profile cannot be found is left out of the chart without
                    // error.
                    if (profile != null)
                    {
                        sources.Add(trace, profile);
                    }
                }
            }

            // Without an end, takes the latest LatestDataTimeStamp across all profiles; profiles
            // without one leave it unchanged. Example: latest 10:00 and 12:00 gives 12:00.
            if (!to.HasValue)
            {
                foreach (var profile in sources.Values)
                {
                    to = (to.HasValue && (!profile.LatestDataTimeStamp.HasValue || to.Value >= profile.LatestDataTimeStamp.Value)) ?
                        to : profile.LatestDataTimeStamp;
                }
            }

            if (!to.HasValue)
            {
                // Falls back to local current time when no profile has any data timestamp.
                to = DateTime.Now;
            }

            if (!from.HasValue)
            {
                // Default window is the 28 days before the end.
                from = to.Value.AddDays(-28);
            }

            foreach (var source in sources)
            {
                var trace = source.Key;
                var profile = source.Value;
                if (loadData)
                {
                    // Fetches only when nothing non-null was supplied for the profile; stored
                    // results are reused by later traces of the same profile.
                    if (!profilesAndData.ContainsKey(profile) || profilesAndData[profile] == null)
                    {
                        var profileData = db.ListSensorRecords(profile, from, to, "Timestamp", true);
                        profilesAndData[profile] = profileData;
                    }
                }
            }
            
            var yaxes = new List<ChartAxisModel>();
            var series = new List<ChartSensorSeriesModel>();
            var staticSeries = new List<ChartStaticSeriesModel>();
            foreach (var source in sources)
            {
                double min = 0;
                double max = 0;
                var trace = source.Key;
                var profile = source.Value;
                // Takes the series for this trace's data index; an index past the profile's series
                // count throws.
                var s = profile.ToSensorSeries()[trace.DataIndex];
                // A trace colour overrides the series default unless blank.
                if (!string.IsNullOrWhiteSpace(trace.Colour))
                {
                    s.Colour = trace.Colour;
                }
                if (profilesAndData.ContainsKey(profile))
                {
                    var data = profilesAndData[profile];
                    List<ChartDataPoint> points = Charts.ConvertToDataPoint(profile, data, trace.DataIndex, config);
                    s.SetDataPoints(points);
                    // With 0 or 1 points, min and max stay 0 and the data range is untouched.
                    // Points arrive sorted by X, so First/Last are the earliest and latest.
                    if (points.Count > 1)
                    {
                        min = points.Min(q => q.Y);
                        max = points.Max(q => q.Y);
                        double dataMin = points.First().X;
                        double dataMax = points.Last().X;
                        // Zero counts as unset. Example: series 1000–5000 then 800–4000 gives min
                        // 800, max 5000, span 4200.
                        if (DataMinSeconds == 0 || dataMin < DataMinSeconds) { DataMinSeconds = dataMin; }
                        if (DataMaxSeconds == 0 || dataMax > DataMaxSeconds) { DataMaxSeconds = dataMax; }
                        DataMaxSecondsSpan = DataMaxSeconds - DataMinSeconds;
                    }
                }
                // Series sharing a YAxisKey share one axis, created by the first such series
                // through ToAxisModel.
                ChartAxisModel axis = yaxes.FirstOrDefault(q => q.Key == s.YAxisKey);
                ChartPreferences.AxisSetting axisSetting = preferences != null && preferences.Axes != null ?
                    preferences.Axes.FirstOrDefault(q => q.Key == s.YAxisKey) : null;
                if (axis == null)
                {
                    axis = s.ToAxisModel(config);
                    yaxes.Add(axis);
                }
                // Saved preferences fix both limits. Otherwise the maximum is raised to 125% of
                // the data maximum when exceeded, then capped at AbsoluteMaximum: Maximum 50, data
                // 60 gives 75, and AbsoluteMaximum 70 then gives 70.
                if (axisSetting != null)
                {
                    axis.Minimum = axisSetting.Min;
                    axis.Maximum = axisSetting.Max;
                }
                else
                {
                    if (axis.Maximum < max) { axis.Maximum = max * 1.25; }
                    if (axis.AbsoluteMaximum < axis.Maximum) { axis.Maximum = axis.AbsoluteMaximum; }
                }
                series.Add(s);
            }
            foreach (var sline in chartProfile.GetStaticTraces())
            {
                staticSeries.Add(new ChartStaticSeriesModel
                {
                    Title = sline.Name,
                    YValue = sline.YValue,
                    Size = sline.Size,
                    Colour = sline.Colour,
                });
            }

            ChartId = chartProfile.Id;
            Title = chartProfile.Name;
            YAxes = yaxes;
            SensorSeries = series;
            StaticSeries = staticSeries;
            Use9amTemperature = preferences != null ? preferences.Use9amTemperature : false;
        }

        public static ChartAxisModel CreateAxisByKey(string axisKey, ChartConfig config = null)
        {
            return ChartAxisModel.CreateAxisByKey(axisKey, config);
        }

        /// <summary>
        /// Turns each enabled limit into a static trace: both bounds make a light-grey band from
        /// Low with Size High − Low (Low 20, High 35 gives YValue 20, Size 15); one bound makes a
        /// black line of Size 0; no bound is skipped.
        /// </summary>
        public static void AddStaticLinesFromSensorProfile(ChartProfile chartProfile, SensorProfile sensorProfile)
        {
            var preferences = sensorProfile.GetPreferences<SensorPreferences>();

            if (preferences != null && preferences.Limits != null)
            {
                foreach (var limit in preferences.Limits)
                {
                    if (limit.Enabled)
                    {
                        double size = 0;
                        double yvalue = 0;
                        string colour = "#E0E0E0";

                        if (limit.Low.HasValue)
                        {
                            if (limit.High.HasValue)
                            {
                                double high = limit.High.Value;
                                double low = limit.Low.Value;
                                size = high - low;
                                yvalue = limit.Low.Value;
                            }
                            else
                            {
                                yvalue = limit.Low.Value;
                                colour = "#000000";
                            }
                        }
                        else if (limit.High.HasValue)
                        {
                            yvalue = limit.High.Value;
                            colour = "#000000";
                        }
                        else
                        {
                            continue;
                        }

                        chartProfile.AddStaticTrace(new ChartProfileStaticTrace()
                        {
                            Name = limit.Name,
                            YValue = yvalue,
                            Size = size,
                            Colour = colour
                        });
                    }
                }
            }
        }
    }
}
