using System;
using Velsavel.Data.Types;

namespace Velsavel.Data.Charting
{
    /// <summary>
    /// A filter to determine wether or not to "DataFilter" data for a series.  The method returns true if the data
    /// should be included in the model returned by "DataFilter", false if it should be ignored.
    /// </summary>
    /// <param name="sensor">The sensor from which the data came</param>
    /// <param name="dataItem">The data item in question</param>
    /// <param name="dataIndex">The index of the data item in an array of all the data for a sensor</param>
    public delegate bool ChartDataFilter(SensorProfile sensor, ISensorData dataItem, int dataIndex);

    /// <summary>
    /// Represents the settings data for a single chart series.
    /// </summary>
    public interface IChartSeriesModel
    {
        /// <summary>
        /// Index into the SensorProfile.DataSets array on the given sensor.  Should probably be replaced by a key/value
        /// list instead of an array.
        /// </summary>
        int DataSetIndex { get; set; }

        /// <summary>
        /// The unique Id associated with the ChartSeries that this model represents.  This is used to match the 
        /// multiple models years to multiple ChartSeries overlays.
        /// </summary>
        string Uid { get; set; }

        /// <summary>
        /// The X axis key to associate the chart with.  Multiple series should be able to be associated with
        /// the same X axis, however there is some caveats in the chart's implementation that may prevent this
        /// without exaggerating plottings.  (Date Time specifically)
        /// </summary>
        string XAxisKey { get; set; }

        /// <summary>
        /// The Y axis key to associate the chart with.  Multiple series shoudl be able to be associated with
        /// the same Y axis, howver there is some caviats in the chart's implementation that may prevent this
        /// without exaggerating the plottings (Date Time specifically)
        /// </summary>
        string YAxisKey { get; set; }

        /// <summary>
        /// This is display text for the series. Nothing here makes it unique; Uid is what pairs a
        /// model with its ChartSeries.
        /// </summary>
        string Title { get; set; }

        /// <summary>
        /// The colour is held as a plain string and the interface fixes no format for it. Code that
        /// writes it and code that reads it must agree on one format.
        /// </summary>
        string Colour { get; set; }
    }
}
