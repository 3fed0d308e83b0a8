/*
 * Holds one plotted sensor line: its name, colour, type, OxyPlot points, axis and source
 * SensorModel. The constructor starts DataPoints empty so callers can add points at once.
 */
using OxyPlot;
using System;
using System.Collections.Generic;

namespace Velsavel.Products.AquaflexApp.Models
{
    public class ChartSensorLineModel
    {
        public string Name { get; set; }

        public string Colour { get; set; }

        public string Type { get; set; }

        public List<DataPoint> DataPoints { get; set; }

        public IPlotElement Axis { get; set; }

        public SensorModel Model { get; set; }

        public ChartSensorLineModel()
            : base()
        {
            DataPoints = new List<DataPoint>();
        }
    }
}
