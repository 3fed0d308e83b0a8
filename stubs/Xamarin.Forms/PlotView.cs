// Stand-in for OxyPlot.Xamarin.Forms' PlotView (the NuGet package needs the real Xamarin.Forms): a view holding
// an OxyPlot PlotModel, shown on the text screen as the model's title, axes (their shown range), series and lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Xamarin.Forms;

namespace OxyPlot.Xamarin.Forms
{
    public class PlotView : View
    {
        public static readonly BindableProperty ModelProperty = BindableProperty.Create("Model", typeof(PlotModel), typeof(PlotView), null);
        public static readonly BindableProperty ControllerProperty = BindableProperty.Create("Controller", typeof(PlotController), typeof(PlotView), null);

        public PlotModel Model { get { return (PlotModel)GetValue(ModelProperty); } set { SetValue(ModelProperty, value); } }
        public PlotController Controller { get { return (PlotController)GetValue(ControllerProperty); } set { SetValue(ControllerProperty, value); } }

        /// <summary>
        /// An empty body: nothing is redrawn here, and the text screen instead reads the model's
        /// current state each time it renders.
        /// </summary>
        public void InvalidateDisplay() { }

        static string Format(double v, bool date)
        {
            if (double.IsNaN(v))
                return "auto";
            return date ? DateTimeAxis.ToDateTime(v).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        internal IEnumerable<string> Describe()
        {
            var model = Model;
            if (model == null)
            {
                yield return "plot: (no model)";
                yield break;
            }
            // as the renderer does before it draws: the axes get their shown range
            lock (model.SyncRoot)
                ((IPlotModel)model).Update(true);
            yield return "plot: " + model.Title;
            bool dateX = model.Axes.Any(a => a is DateTimeAxis && (a.Position == AxisPosition.Bottom || a.Position == AxisPosition.Top));
            foreach (var axis in model.Axes)
                yield return "axis " + axis.Position + " " + axis.Title + ": " + Format(axis.ActualMinimum, axis is DateTimeAxis) + " .. " + Format(axis.ActualMaximum, axis is DateTimeAxis);
            foreach (var series in model.Series)
            {
                var points = series is DataPointSeries ? ((DataPointSeries)series).Points : null;
                string text = "series " + series.Title;
                if (points != null && points.Count > 0)
                {
                    var last = points[points.Count - 1];
                    text += ": " + points.Count + " points, last " + Format(last.X, dateX) + " = " + Format(last.Y, false);
                }
                else if (points != null)
                    text += ": 0 points";
                yield return text;
            }
            foreach (var line in model.Annotations.OfType<OxyPlot.Annotations.LineAnnotation>())
                yield return "line " + line.Text + ": " + (line.Type == OxyPlot.Annotations.LineAnnotationType.Vertical ? "x = " + Format(line.X, dateX) : "y = " + Format(line.Y, false));
        }
    }
}
