/*
 * A layout that wraps children into columns (Vertical: each column fills downward, then a new one
 * starts to the right) or into rows (Horizontal: each row fills across, then a new one starts
 * below). OnSizeRequest limits the constraints to any positive WidthRequest or HeightRequest, then
 * measures by orientation and caches the result by constraint size. The cache is cleared whenever
 * this layout's or a child's measure is invalidated. LayoutChildren places the visible children.
 * In horizontal mode it first records every child's position, then groups children by row and can
 * shift each row so it is centered. Orientation and Spacing changes trigger a new layout;
 * CentreChildren has no change callback.
 */
using System;
using Xamarin.Forms;
using System.Linq;
using System.Collections.Generic;

namespace Xamarin.Velsavel.Controls
{
	public class WrapLayout : Layout<View>
	{
		public StackOrientation Orientation
		{
			get { return (StackOrientation)GetValue (OrientationProperty); }
			set { SetValue (OrientationProperty, value); }
		}

		public double Spacing
		{
			get { return (double)GetValue (SpacingProperty); }
			set { SetValue (SpacingProperty, value); }
		}

		public bool CentreChildren
		{
			get { return (bool)GetValue (CentreChildrenProperty); }
			set { SetValue (CentreChildrenProperty, value); }
		}

		/// <summary>
		/// Keyed by the constraint size after limiting, so equal constraints reuse one measurement.
		/// </summary>
		readonly Dictionary<Size, SizeRequest> measureCache = new Dictionary<Size, SizeRequest>();


		/// <summary>
		/// Pairs a layout's SizeRequest with per-child requests.
		/// </summary>
		public class LayoutCacheItem
		{
			public SizeRequest SizeRequest { get; private set; }

			public Dictionary<View, SizeRequest> ChildSizeRequests { get; private set; }

			public LayoutCacheItem(SizeRequest sr)
			{
				SizeRequest = sr;
				ChildSizeRequests = new Dictionary<View, SizeRequest>();
			}
		}

		/// <summary>
		/// Holds one child's computed row position and request, so rows can be shifted after every
		/// position in them is known.
		/// </summary>
		public class WrapLayoutChild
		{
			public double YOffset { get; set; }

			public double XOffset { get; set; }

			public View ChildView { get; set; }

			public SizeRequest SizeRequest { get; set; }
		}

		/// <summary>
		/// The default is Vertical. A change invalidates the layout through OnSizeChanged.
		/// </summary>
		public static readonly BindableProperty OrientationProperty = BindableProperty.Create<WrapLayout, StackOrientation>(w => w.Orientation, StackOrientation.Vertical, propertyChanged: (bindable, oldvalue, newvalue) => ((WrapLayout)bindable).OnSizeChanged());

		/// <summary>
		/// The default is 6, and a change invalidates the layout.
		/// </summary>
		public static readonly BindableProperty SpacingProperty = BindableProperty.Create<WrapLayout, double>(w => w.Spacing, 6, propertyChanged: (bindable, oldvalue, newvalue) => ((WrapLayout)bindable).OnSizeChanged());

		/// <summary>
		/// The default is true. With no change callback, setting this does not by itself cause a
		/// new layout.
		/// </summary>
		public static readonly BindableProperty CentreChildrenProperty = BindableProperty.Create<WrapLayout, bool>(w => w.CentreChildren, true);

		public WrapLayout ()
		{
			BackgroundColor = Color.Pink;
		}

		protected override void InvalidateMeasure()
		{
			DebugXamarin.Write ("WRAPLAYOUT: InvalidateMeasure");
			// The cache is cleared before the base call so the measure that follows computes fresh
			// values.
			measureCache.Clear();
			base.InvalidateMeasure();
		}

		protected override void OnChildMeasureInvalidated()
		{
			DebugXamarin.Write ("WRAPLAYOUT: OnChildMeasureInvalidated");
			measureCache.Clear();
			base.OnChildMeasureInvalidated();
		}

		void OnSizeChanged()
		{
			InvalidateLayout();
		}

		protected override SizeRequest OnSizeRequest(double widthConstraint, double heightConstraint)
		{
			// Example: an infinite width constraint with WidthRequest 300 is measured as 300.
			if (WidthRequest > 0)
			{
				widthConstraint = Math.Min(widthConstraint, WidthRequest);
			}

			if (HeightRequest > 0)
			{
				heightConstraint = Math.Min(heightConstraint, HeightRequest);
			}

			SizeRequest sr;
			var sizeRequest = new Size(widthConstraint, heightConstraint);
			if (!measureCache.TryGetValue(sizeRequest, out sr))
			{
				// A negative constraint is raised to 0, and infinity passes through unchanged.
				var widthSpace = double.IsPositiveInfinity(widthConstraint) ? double.PositiveInfinity : Math.Max(0, widthConstraint);
				var heightSpace = double.IsPositiveInfinity(heightConstraint) ? double.PositiveInfinity : Math.Max(0, heightConstraint);

				// For StackLayout, layout processing is implied because the size of the layout
				// is always equal to the container, therefore space can be allocated immediately.
				sr = Orientation == StackOrientation.Vertical ?
					DoVerticalMeasure(widthSpace, heightSpace):
						DoHorizontalMeasure(widthSpace, heightSpace);

				measureCache[sizeRequest] = sr;
			}
			DebugXamarin.Write ("WRAPLAYOUT: Con: {0}x{1} Req: {2}x{3} Min: {4}x{5}", widthConstraint, heightConstraint, sr.Request.Width, sr.Request.Height, sr.Minimum.Width, sr.Minimum.Height);
			return sr;
		}

		/// <summary>
		/// The running height of each column is the sum of child height plus Spacing, and a new
		/// column starts when that sum would exceed the constraint. Example: height 100, Spacing 6,
		/// three children 40 tall give 46, 92, then 138 &gt; 100, so there are 2 columns, the
		/// tallest is 92 and the last column holds 40. The request is 92 high and twice the widest
		/// child wide. The minimum is the largest child minimum on each axis.
		/// </summary>
		public SizeRequest DoVerticalMeasure(double widthConstraint, double heightConstraint)
		{
			var lines = 1;
			var heightConstraintCache = 0.0;
			double width = 0;
			var minWidth = 0.0;
			var minHeight = 0.0;
				
			var heightConstraintMax = 0.0;

			foreach (var child in Children)
			{
				var childRequest = child.GetSizeRequest(widthConstraint, heightConstraint);
				width = Math.Max(width, childRequest.Request.Width);

				var newHeight = heightConstraintCache + childRequest.Request.Height + Spacing;
				if (newHeight > heightConstraint)
				{
					lines++;
					heightConstraintMax = Math.Max(heightConstraintCache, heightConstraintMax);

					heightConstraintCache = childRequest.Request.Height;
				}
				else
					heightConstraintCache = newHeight;
						

				minHeight = Math.Max(minHeight, childRequest.Minimum.Height);
				minWidth = Math.Max(minWidth, childRequest.Minimum.Width);
			}

			if (lines > 1)
			{
				heightConstraintCache = Math.Max(heightConstraintCache, heightConstraintMax);
				width = width * lines;
			}

			return new SizeRequest(new Size(width, heightConstraintCache), new Size(minWidth, minHeight));
		}

		/// <summary>
		/// Spacing is added only between children in a row. Each row's height is its tallest child
		/// plus Spacing, and the row heights are summed. Example: width 100, Spacing 6, three
		/// children 40x20 give 40, then 86, then 132 &gt; 100, so the third child wraps. The result
		/// is 86 wide and 26 + 26 = 52 high.
		/// </summary>
		public SizeRequest DoHorizontalMeasure(double widthConstraint, double heightConstraint)
		{
			var lines = 1;
			double widthConstraintCache = 0.0;
			double width = 0, height = 0;
			var minHeight = 0.0;
				
			var widthConstraintMax = 0.0;

			List<double> rowsHeight = new List<double> ();
			List<double> rowsMinHeight = new List<double> ();

			rowsHeight.Add (0);
			rowsMinHeight.Add (0);

			foreach (var child in Children)
			{
				var childRequest = child.GetSizeRequest(widthConstraint, heightConstraint);

				rowsHeight [lines-1] = Math.Max (rowsHeight [lines-1], childRequest.Request.Height + Spacing); 
				rowsMinHeight [lines-1] = Math.Max (rowsMinHeight [lines-1], childRequest.Minimum.Height + Spacing); 
				var newWidth = widthConstraintCache + (widthConstraintCache > 0 ? Spacing : 0) + childRequest.Request.Width;
				if (newWidth > widthConstraint)
				{

					lines++;
					rowsHeight.Add (childRequest.Request.Height + Spacing);
					rowsMinHeight.Add (childRequest.Minimum.Height + Spacing);
					widthConstraintMax = Math.Max(widthConstraintCache, widthConstraintMax);
					widthConstraintCache = childRequest.Request.Width;

				}
				else
					widthConstraintCache = newWidth;
				


				width = Math.Max(width, widthConstraintCache);
			}

			height = rowsHeight.Sum ();
			minHeight = rowsMinHeight.Sum ();

			if (lines > 1)
			{
				widthConstraintCache = Math.Max(widthConstraintCache, widthConstraintMax);
			}

			// The minimum width is the widest row seen, and the requested width is the widest row
			// once there is more than one row.
			return new SizeRequest(new Size(widthConstraintCache, height), new Size(width, minHeight));
		}

		protected override void LayoutChildren(double x, double y, double width, double height)
		{
			var centerChildren = CentreChildren;

			if(Orientation == StackOrientation.Vertical)
			{
				var maxRowWidth = 0.0;

				var currentRowHeight = y;
				var currentRowX = x;
			
				foreach (var child in Children.Where(c =>  c.IsVisible))
				{
					var childRequest = child.GetSizeRequest (width, height);
					var childWidth = childRequest.Request.Width;
					var childHeight = childRequest.Request.Height;

					// A new column starts when this child's bottom edge would pass the region
					// height. The column moves right by the widest child of the previous column
					// plus Spacing.
					if(currentRowHeight + childHeight > height)
					{
						currentRowHeight = y;
						currentRowX += maxRowWidth + Spacing;
						maxRowWidth = 0;
					}

					maxRowWidth = Math.Max(maxRowWidth, childWidth);

					var r = new Rectangle(currentRowX, currentRowHeight, childWidth, childHeight);

					Layout.LayoutChildIntoBoundingRegion(child, r);

					currentRowHeight += r.Height + Spacing;
				}
			}
			else
			{
				var maxRowHeight = 0.0;

				var currentRowHeight = y;
				var currentRowX = x;

				List<WrapLayoutChild> childLayouts = new List<WrapLayoutChild> ();

				foreach (var child in Children.Where(c =>  c.IsVisible))
				{
					var childRequest = child.GetSizeRequest (width, height);
					var childWidth = childRequest.Request.Width;
					var childHeight = childRequest.Request.Height;

					// A center-aligned child counts as the full width minus two spacings only for
					// the wrap decision, so it usually takes a row to itself. Its final rectangle
					// still uses the requested width, and row centering then positions it.
					if (child.HorizontalOptions.Alignment == LayoutAlignment.Center) {
						childWidth = width - (Spacing * 2);
					}

					if(currentRowX + childWidth > width)
					{
						currentRowX = x;
						currentRowHeight += maxRowHeight + Spacing;
						maxRowHeight = 0;
					}

					maxRowHeight = Math.Max(maxRowHeight, childHeight);
					childLayouts.Add (new WrapLayoutChild {
						XOffset = currentRowX, YOffset = currentRowHeight,
						ChildView = child, SizeRequest = childRequest				
					});

					currentRowX += childWidth + Spacing;

					// Once a row is exactly filled, the next row starts at once, so the next child
					// does not begin at or past the right edge.
					if (currentRowX >= width) {
						currentRowX = x;
						currentRowHeight += maxRowHeight + Spacing;
						maxRowHeight = 0;
					}

				}

				// Children placed on the same row share the same currentRowHeight, so grouping by
				// YOffset gives one group per row.
				foreach(var group in childLayouts.GroupBy(q => q.YOffset))
				{
					
					// Example: width 300, two children 100 wide, Spacing 6 gives (300 - 206) / 2 =
					// 47 added to each XOffset. A row wider than the region gives a negative
					// value, which is clamped to 0.
					var rowOffset = centerChildren ? 
						(width - (group.Sum (q => q.SizeRequest.Request.Width) + (group.Count () - 1) * Spacing))/2 
					: 0;
					if (rowOffset < 0) {
						rowOffset = 0;
					}

					foreach(var child in group)
					{
						var r = new Rectangle(child.XOffset + rowOffset, child.YOffset, 
							child.SizeRequest.Request.Width, child.SizeRequest.Request.Height);

						Layout.LayoutChildIntoBoundingRegion(child.ChildView, r);
					}
				}
			}
		}
	}
}
