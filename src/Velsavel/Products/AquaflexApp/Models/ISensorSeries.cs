/*
 * Interfaces for OxyPlot chart lines. A sensor series ties a SensorChartTrace and a data index to
 * an OxyPlot Series with its axes, axis keys, points, title and colour. A static line ties a
 * StaticChartTrace and data index to a Y axis only, with no points or X axis.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Collections.Generic;

namespace Velsavel.Products.AquaflexApp.Models
{
    /// <summary>
    /// Provides features for interpreting a 'trace' of data against a line renderer
    /// </summary>
    public interface ISensorSeries
    {
        SensorChartTrace ChartTrace { get; set; }

        int DataIndex { get; set; }

        Series GetSeries();

        string Title { get; set; }

        Axis XAxis { get; }

        string XAxisKey { get; set; }

        Axis YAxis { get; }

        string YAxisKey { get; set; }

        List<DataPoint> Points { get; }

        OxyColor Color { get; set; }
    }

    public interface IStaticLine
    {
        StaticChartTrace ChartTrace { get; set; }

        int DataIndex { get; set; }

        Axis YAxis { get; }

        string YAxisKey { get; set; }
    }
}
