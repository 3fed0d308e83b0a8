using System.Collections.Generic;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;
using System.ComponentModel;

/*
 * This file is for inherited simple classes but they also can be kept with their original ones
 * 
 * 
 */
namespace Velsavel.Products.AquaflexApp.Models
{
	/// <summary>
	/// Snapshot of a right-click: the view, its model, the element hit (null on background) and the
	/// data position.
	/// </summary>
	public class ChartModelPlotSelection
	{
		public IPlotView View { get; private set; }
		public IPlotModel Model { get; private set; }
		public IPlotElement Element { get; private set; }
		public DataPoint? Position { get; private set; }

		public ChartModelPlotSelection(IPlotView v, OxyPlot.Element el, DataPoint? pos)
		{
			View = v;
			Model = v.ActualModel;
			// Element is null when nothing was hit or the hit element is not an IPlotElement.
			Element = el as IPlotElement;
			Position = pos;
		}
	}

	/// <summary>
	/// Left button pans. Right button picks one of three menu sets by what was hit and publishes it
	/// through PropertyChanged, for a bound context menu.
	/// </summary>
	public class ChartModelPlotController : PlotController, INotifyPropertyChanged
	{
		#region Context menu setup
		IEnumerable<OxyPlotCustomCommand<ChartModelPlotSelection>> plotChartContextMenuItems;
		IEnumerable<OxyPlotCustomCommand<ChartModelPlotSelection>> plotAnnotationContextMenuItems;
		IEnumerable<OxyPlotCustomCommand<ChartModelPlotSelection>> plotSeriesContextMenuItems;

		IEnumerable<OxyPlotCustomCommand<ChartModelPlotSelection>> plotContextMenuItems;
		ChartModelPlotSelection contextMenuData;

		/// <summary>
		/// The set of commands for when clicking at the chart area background
		/// </summary>
		public IEnumerable<OxyPlotCustomCommand<ChartModelPlotSelection>> ChartContextMenuItems
		{
			get
			{
				return plotChartContextMenuItems;
			}
			set
			{
				plotChartContextMenuItems = value;
			}
		}

		/// <summary>
		/// The set of commands for when clicking on an annotation
		/// </summary>
		public IEnumerable<OxyPlotCustomCommand<ChartModelPlotSelection>> AnnotationContextMenuItems
		{
			get
			{
				return plotAnnotationContextMenuItems;
			}
			set
			{
				plotAnnotationContextMenuItems = value;
			}
		}

		/// <summary>
		/// The set of commands for when clicking on a series
		/// </summary>
		public IEnumerable<OxyPlotCustomCommand<ChartModelPlotSelection>> SeriesContextMenuItems
		{
			get
			{
				return plotSeriesContextMenuItems;
			}
			set
			{
				plotSeriesContextMenuItems = value;
			}
		}

		/// <summary>
		/// The bound set of commands for a context menu
		/// </summary>
		public IEnumerable<OxyPlotCustomCommand<ChartModelPlotSelection>> ContextMenuItems
		{
			get
			{
				return plotContextMenuItems;
			}
			protected set
			{
				plotContextMenuItems = value;
				OnPropertyChanged("ContextMenuItems");
			}
		}

		/// <summary>
		/// Data relevant to the bound <see cref="ContextMenuItems">commands</see>
		/// eg. the series that was targeted. (If there's one)
		/// </summary>
		public ChartModelPlotSelection ContextMenuData
		{
			get
			{
				return contextMenuData;
			}
			protected set
			{
				contextMenuData = value;
				OnPropertyChanged("ContextMenuData");
			}
		}
		#endregion



		public ChartModelPlotController()
		{

			InitController();

		}


		void InitController()
		{
			Bind(new OxyMouseDownGesture(OxyMouseButton.Left), PlotCommands.PanAt);
			Bind(new OxyMouseDownGesture(OxyMouseButton.Right), new OxyPlotCustomControllerCommand<OxyMouseDownEventArgs>((s, e) => OnRightMouseDown(s, e)));
		}

		protected void OnRightMouseDown(object sender, OxyMouseDownEventArgs e)
		{
			// Background click: the chart menu is used and both the element and the position are
			// null.
			if (e.HitTestResult == null)
			{
				ContextMenuData = new ChartModelPlotSelection((IPlotView)sender, null, null);
				ContextMenuItems = plotChartContextMenuItems;
				return;
			}

			// A hit whose item is not a DataPoint still gets a position, the default point (0,0),
			// not null.
			DataPoint p = (e.HitTestResult.Item is DataPoint) ? (DataPoint)e.HitTestResult.Item : default(DataPoint);
			// Data is set before items, so handlers of the ContextMenuItems change already see the
			// matching selection.
			ContextMenuData = new ChartModelPlotSelection((IPlotView)sender, e.HitTestResult.Element, p);

			// Tested before Annotation, so a static line gets the background menu even if it is
			// also an Annotation.
			if (e.HitTestResult.Element is StaticLineAnnotation)
			{
				ContextMenuItems = plotChartContextMenuItems;
				return;
			}

			if (e.HitTestResult.Element is Annotation)
			{
				ContextMenuItems = plotAnnotationContextMenuItems;
				return;
			}

			// Any other element updates ContextMenuData but leaves the previous ContextMenuItems
			// in place.
			if (e.HitTestResult.Element is Series)
			{
				ContextMenuItems = plotSeriesContextMenuItems;
				return;
			}
		}


		protected void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this,
					new PropertyChangedEventArgs(propertyName));
		}


		public event PropertyChangedEventHandler PropertyChanged;
	}
}
