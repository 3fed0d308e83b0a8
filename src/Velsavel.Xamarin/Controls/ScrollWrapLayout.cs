/*
 * Scrollable panel that flows its visible children left to right in rows, starting a new row when
 * a child does not fit, when MaxColumns is reached, or when the child fills, expands or centres
 * horizontally. The inner WrapLayout works out each child's position in OnMeasure, caches it per
 * view, and LayoutChildren places the children from that cache, measuring again when an entry is
 * missing. Spacing, column width, column limit, padding and the page's keyboard height are read
 * from the enclosing ScrollWrapLayout. When the parent page reports the keyboard showing or
 * hiding, the content is re-measured and the scroll position may move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
	public class ScrollWrapLayout : ScrollView, IVelsavelView, IViewContainer<View>
	{
		public static readonly BindableProperty SpacingProperty = BindableProperty.Create ("Spacing", typeof(double), typeof(ScrollWrapLayout), 10d, BindingMode.OneWay, null, OnSizeChanged);
		/// <summary>
		/// Default -1 means no fixed width, so OnMeasure picks one from the available width.
		/// </summary>
		public static readonly BindableProperty ColumnMinWidthProperty = BindableProperty.Create ("ColumnWidth", typeof(double), typeof(ScrollWrapLayout), -1d, BindingMode.OneWay, null, OnSizeChanged);
		/// <summary>
		/// Default -1 means no column limit; only values above zero cap a row.
		/// </summary>
		public static readonly BindableProperty MaxColumnsProperty = BindableProperty.Create ("MaxColumns", typeof(int), typeof(ScrollWrapLayout), -1, BindingMode.OneWay, null, OnSizeChanged);

		Page _parentPage;

		double _keyBoardOffset = 0.0;
		public double Spacing
		{ 
			get { return (double)GetValue(SpacingProperty); }
			set { SetValue(SpacingProperty, value); }
		}
		public double ColumnWidth
		{ 
			get { return (double)GetValue(ColumnMinWidthProperty); }
			set { SetValue(ColumnMinWidthProperty, value); }
		}

		public int MaxColumns
		{ 
			get { return (int)GetValue(MaxColumnsProperty); }
			set { SetValue(MaxColumnsProperty, value); }
		}

		/// <summary>
		/// Keyboard height from the parent page, or 0 when the page is not a
		/// MasterLayoutContentPage; it adds to the content height as bottom space.
		/// </summary>
		public double KeyboardSpacing
		{ 
			get {
				if (_parentPage != null && _parentPage is MasterLayoutContentPage) {
					return (_parentPage as MasterLayoutContentPage).KeyboardSize.Height;
				}
				return 0;
			}
		}

		/// <summary>
		/// Exposes the inner WrapLayout's children, so items added here take part in the wrapping.
		/// </summary>
		public IList<View> Children {
			get {
				return (Content as WrapLayout).Children;
			}
		}


		protected class WrapLayoutChild {
			public double YOffset { get; set; }
			public double XOffset { get; set; }
			public View ChildView { get; set; }
			public SizeRequest SizeRequest { get; set; }
		}

		protected class WrapLayout : Layout<View> {
			private Size currentSize = Size.Zero;
			/// <summary>
			/// Cached position and size of each visible child from the last measure, keyed by view.
			/// </summary>
			private Dictionary<View, WrapLayoutChild> childSizes = new Dictionary<View, WrapLayoutChild> ();

			private ViewOrientation viewOrientation;

			public void OnKeyboardShow()
			{
				InvalidateMeasure ();
			}
			public void OnKeyboardHide()
			{
				InvalidateMeasure ();
			}
			/// <summary>
			/// Clearing the cache here makes the next LayoutChildren measure again before placing
			/// anything.
			/// </summary>
			protected override void InvalidateMeasure ()
			{
				childSizes.Clear ();
				base.InvalidateMeasure ();
			}

			protected override SizeRequest OnMeasure (double widthConstraint, double heightConstraint)
			{
				childSizes.Clear ();
		

				// The parent is cast without a check, so the WrapLayout must sit inside a
				// ScrollWrapLayout.
				double columnSpacing = (Parent as ScrollWrapLayout).Spacing;

				double keyboardSpace = (Parent as ScrollWrapLayout).KeyboardSpacing;
				double fixedColumnWidth = (Parent as ScrollWrapLayout).ColumnWidth;
				int maxCols = (Parent as ScrollWrapLayout).MaxColumns;

				double columnWidth = 0.0;
				double columnHeight = 0.0;

				double yOffset = 0.0;
				double rowHeight = 0.0;
				double thisRowHeight = 0;
				int curCol = 0;
				double childWidth, childHeight;
				double x = 0.0;
				Thickness padding = (Parent as ScrollWrapLayout).Padding;
				double displayWidth = widthConstraint - padding.HorizontalThickness;

				var visChild = from c in this.Children where c.IsVisible == true select c;
				List<View> finalChild = visChild.ToList<View>();


				if (fixedColumnWidth <= 0) {
					// Automatic width: 1010 wide with spacing 10 gives 1000, which is over 800, so
					// the width is 500; above 1200 the width is split in three. It is used only
					// for children whose requested width is negative.
					if (displayWidth - columnSpacing > 1200)
						fixedColumnWidth = (displayWidth - columnSpacing) / 3;
					else if (displayWidth - columnSpacing > 800)
						fixedColumnWidth = (displayWidth - columnSpacing) / 2;
					else
						fixedColumnWidth = displayWidth - columnSpacing;
				}
				DebugXamarin.Write ("ScrollWrapLayout.WrapLayout: colwidth {0}", fixedColumnWidth);
			

				foreach (var v in finalChild) {
					SizeRequest srBase = v.Measure (displayWidth, heightConstraint);

					childWidth = srBase.Request.Width;
					childHeight = srBase.Request.Height;

					childWidth = childWidth < 0 ? fixedColumnWidth : childWidth;

					// This layout is designed so the child expands to fill the width of the page or collection view
					if (v.HorizontalOptions.Expands) {
						childWidth = displayWidth;
						x = padding.Left;
						// Expanding and filling children take the full width on a new row, below
						// the previous row plus spacing. Setting x to their width afterwards makes
						// the next child wrap.
						yOffset += rowHeight + columnSpacing;
						rowHeight = 0;
						thisRowHeight = 0;
						curCol = 0;
					

						childSizes [v] = new WrapLayoutChild () {
							ChildView = v,
							SizeRequest = new SizeRequest (new Size (childWidth, childHeight)),
							XOffset = x,
							YOffset = yOffset
						};

						x = childWidth;
						rowHeight = Math.Max (rowHeight, childHeight);

					} else if (v.HorizontalOptions.Alignment == LayoutAlignment.Fill) {
						childWidth = displayWidth;
						x = padding.Left;
						yOffset += rowHeight + columnSpacing;
						rowHeight = 0;
						thisRowHeight = 0;
						curCol = 0;
						childSizes [v] = new WrapLayoutChild () {
							ChildView = v,
							SizeRequest = new SizeRequest (new Size (childWidth, childHeight)),
							XOffset = x,
							YOffset = yOffset
						};

						x = childWidth;
						rowHeight = Math.Max (rowHeight, childHeight);				
					}
					else if (v.HorizontalOptions.Alignment == LayoutAlignment.Center) {
						// A centred child sits alone on its row, moved right by half the free
						// width. x is then set to the full width so the next child starts a new
						// row.
						if (childWidth < displayWidth) {
							x = padding.Left + (displayWidth - childWidth) / 2;
						} else {
							x = padding.Left ;
						}
						
						yOffset += rowHeight + columnSpacing;
						rowHeight = 0;
						thisRowHeight = 0;
						curCol = 0;
						childSizes [v] = new WrapLayoutChild () {
							ChildView = v,
							SizeRequest = new SizeRequest (new Size (childWidth, childHeight)),
							XOffset = x,
							YOffset = yOffset
						};
						x = displayWidth;
						rowHeight = Math.Max (rowHeight, childHeight);				
					} else if (x + columnSpacing + childWidth > displayWidth || (maxCols > 0 && curCol >= maxCols)) {
							// Otherwise, if the child cannot fit within the width, or we're in compact mode...

							x = padding.Left;
							// Starts a new row; curCol is 1 because this child already fills the
							// first column.
							yOffset += rowHeight + columnSpacing;

							rowHeight = 0;
							thisRowHeight = 0;
							curCol = 1;
							childSizes [v] = new WrapLayoutChild () {
								ChildView = v,
								SizeRequest = new SizeRequest (new Size (childWidth, childHeight)),
								XOffset = x,
								YOffset = yOffset
							};

							x += childWidth;
							rowHeight = Math.Max (rowHeight, childHeight);				


					}
					else {
							// Just place directly
							if (curCol > 0) x += columnSpacing;
							// Next column on the current row, with spacing added before every
							// child except the first on the row.
							childSizes [v] = new WrapLayoutChild () {
								ChildView = v,
								SizeRequest = new SizeRequest (new Size (childWidth, childHeight)),
								XOffset = x,
								YOffset = yOffset
							};
							x += childWidth;
							thisRowHeight += childHeight;
							curCol++;
							rowHeight = Math.Max (rowHeight, childHeight);
					}

					columnWidth = Math.Max (columnWidth,  x);
			}
				// Height includes the last row, the keyboard height and one more spacing as bottom
				// margin.
				columnHeight = yOffset + rowHeight + keyboardSpace + columnSpacing; ///the final bottom space
				columnWidth = displayWidth;

				SizeRequest result = new SizeRequest (new Size (columnWidth, columnHeight));

				currentSize = new Size (columnWidth, columnHeight);
				double centerOffset = displayWidth;
			
				//center cards
				var rowOBjects = from q in childSizes.Values group q by q.YOffset;
				foreach (var grouping in rowOBjects) {
				// Takes the smallest free margin of all rows, so every row shifts by the same
				// amount and the columns stay lined up. For example, width 1000 with two 400-wide
				// items and spacing 10 leaves (1000 - 810) / 2 = 95.
				centerOffset = Math.Min (centerOffset, (displayWidth - (grouping.Sum (q => q.SizeRequest.Request.Width) + (grouping.Count ()-1)  * columnSpacing)) / 2);
				}
				foreach (var grouping in rowOBjects) {

					if (centerOffset < 0)
						centerOffset = 0;
					foreach (var obj in grouping) {
						// Only start-aligned children are shifted; full-width and centred children
						// already have their final x.
						if (obj.ChildView.HorizontalOptions.Alignment == LayoutAlignment.Start) {
							obj.XOffset += centerOffset;
						}
					}
				}

				return result;
				
		}
		protected override void LayoutChildren (double x, double y, double width, double height)
		{
			Size newSize = new Size (width, height);
			
			// A new size makes the cached positions stale, so they are cleared and measured again
			// for the new width.
			if (currentSize != newSize) {
				InvalidateMeasure ();
				currentSize = newSize;
			}

			List<WrapLayoutChild> ordered = new List<WrapLayoutChild> ();
			foreach (var v in this.Children.Where(c => c.IsVisible == true)) {
				if (!childSizes.ContainsKey (v)) {
					// Measuring again refills the cache for every visible child before the lookup
					// below.
					Measure (width, height);
				}
				WrapLayoutChild child = childSizes [v];
				ordered.Add (child);
					
			}
			var rowOBjects = from q in ordered group q by q.YOffset;

			foreach (var childGroup  in rowOBjects) {
				foreach (WrapLayoutChild child in childGroup) {
					Layout.LayoutChildIntoBoundingRegion (child.ChildView, new Rectangle (child.XOffset, child.YOffset, child.SizeRequest.Request.Width, child.SizeRequest.Request.Height));
				
				}
			}
		}

		}

		protected override SizeRequest OnMeasure (double widthConstraint, double heightConstraint)
		{
			SizeRequest baseReq = base.OnMeasure (widthConstraint, heightConstraint);

			baseReq = new SizeRequest (new Size (baseReq.Request.Width, baseReq.Request.Height + _keyBoardOffset), baseReq.Minimum);
			return baseReq;
		}
		static void OnSizeChanged (BindableObject bindable, object oldValue, object newValue)
		{
		}
		/// <summary>
		/// Any change to a child's measure triggers a new layout of the scroll view.
		/// </summary>
		protected override void OnChildMeasureInvalidated ()
		{
			
			InvalidateLayout ();


			base.OnChildMeasureInvalidated();
		}
		void ExpandingListView_KeyboardStateChanged(object sender, KeyboardEventArgs e)
		{
			if (e.State == KeyboardState.Shown) {
				
				// With the keyboard showing, the content is measured again so its height includes
				// the keyboard space. The view then scrolls down by the keyboard height when the
				// current position plus that height would pass the visible height minus it. For
				// example, with height 800, keyboard 300 and scroll 250, 550 > 500, so it scrolls
				// to 550.
				double newOffset = KeyboardSpacing;

				double tscroll = this.ScrollY;
				if (Content != null) {

					(Content as WrapLayout).OnKeyboardShow ();
				}

				if ((tscroll + newOffset) > (Height - newOffset)) {
					ScrollToAsync (ScrollX, tscroll + newOffset,false);
				}
			} else if (e.State == KeyboardState.Hidden) {

				// Measuring again after the keyboard hides removes the extra bottom space.
				if (Content != null) {
					
					(Content as WrapLayout).OnKeyboardHide ();
				}

			}
		}

		public void OnPageSet (Page page)
		{
			// The handler is removed from the previous page before the new page is stored, so a
			// page change never leaves two subscriptions.
			if(_parentPage != null && _parentPage is MasterLayoutContentPage){
				((MasterLayoutContentPage)_parentPage).KeyboardStateChanged -= ExpandingListView_KeyboardStateChanged;
			}
			_parentPage = page;
			if(_parentPage != null && _parentPage is MasterLayoutContentPage){
				((MasterLayoutContentPage)_parentPage).KeyboardStateChanged += ExpandingListView_KeyboardStateChanged;
			}

		}

		protected override void OnParentSet ()
		{
			

			base.OnParentSet ();
		}
		public ScrollWrapLayout()
		{
				// Children are kept in this WrapLayout, which Children and the keyboard handler
				// cast back to WrapLayout.
				Content = new WrapLayout() { // children added under container
						HorizontalOptions = LayoutOptions.Fill,
					VerticalOptions = LayoutOptions.Fill
				};
		}


	}
}
