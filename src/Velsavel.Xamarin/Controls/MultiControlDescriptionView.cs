/*
 * Arranges its added views in a single row, left to right or centred, with a description label
 * spanning beneath the tallest of them. OnMeasure measures every view into a size cache, and
 * layout places the views found in that cache, calling OnMeasure itself when the label has no
 * entry. Adding or removing a child or invalidating the measure clears the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
	public class MultiControlDescriptionView : Layout<View>
	{
		Label _descLabel;

		readonly Dictionary<View, SizeRequest> sizeCache = new Dictionary<View, SizeRequest>();

		public MultiControlDescriptionView ()
		{
			this._descLabel = new Label 
			{
				FontSize = ViewConstants.FontSizeItemDescription,
				FontAttributes = FontAttributes.None,
				TextColor = ViewConstants.FontColorItemDescription
			};

			this.Children.Add (this._descLabel);
		}

		public string DescriptionText {
			set { 
				this._descLabel.Text = value;
			}
			get { return this._descLabel.Text; }
		}

		/// <summary>
		/// ChildSpacing and ChildAlignment are plain fields; setting them takes effect at the next
		/// measure or layout.
		/// </summary>
		double _childSpacing = 0;

		public double ChildSpacing {
			set { _childSpacing = value; }
			get { return _childSpacing; }
		}

		LayoutAlignment _childAlignment = LayoutAlignment.Center;

		public LayoutAlignment ChildAlignment {
			set { _childAlignment = value; }
			get { return _childAlignment; }
		}

		protected override void OnChildAdded(Element child)
		{
			sizeCache.Clear ();
			base.OnChildAdded (child);
		}

		protected override void OnChildRemoved(Element child)
		{
			sizeCache.Clear ();
			base.OnChildRemoved (child);
		}

		protected override void OnChildMeasureInvalidated()
		{
			base.OnChildMeasureInvalidated();
		}

		protected override void InvalidateMeasure()
		{
			sizeCache.Clear();
			base.InvalidateMeasure();
		}

		protected override SizeRequest OnMeasure (double widthConstraint, double heightConstraint)
		{
			var descLabelHeight = -1.0;
			var heights = 0.0;

			var childSpacing = this.ChildSpacing;

			var originalWidthConstraint = widthConstraint;

			if (this.WidthRequest > -1) {
				if (widthConstraint > this.WidthRequest)
					widthConstraint = this.WidthRequest;

			}

			foreach (var ch in this.Children) {
				if (ch == this._descLabel)
					continue;

				// Each view gets the width left after the views before it plus one spacing;
				// heights holds the running row width, not a height. With a 300 constraint,
				// spacing 10 and views 80 and 60 wide, they are offered 290 and 200, and the row
				// width ends at 160, trailing spacing included.
				sizeCache [ch] = ch.Measure (widthConstraint - (heights + childSpacing), heightConstraint);

				descLabelHeight = Math.Max (sizeCache [ch].Request.Height, descLabelHeight);
				heights += sizeCache [ch].Request.Width + childSpacing;
			}

			sizeCache [this._descLabel] = this._descLabel.Measure (widthConstraint, heightConstraint);

			// Stays -1 when there are no other views, so an empty row reports a height of -1
			// rather than the label's height.
			if (descLabelHeight > -1)
				descLabelHeight = descLabelHeight + sizeCache [this._descLabel].Request.Height;

			var realWidth = heights;
			if (this.HorizontalOptions.Expands && heights < widthConstraint)
				heights = originalWidthConstraint;

			// Centring also requests the whole unclamped constraint, giving the layout room to
			// centre the row.
			if (this._childAlignment == LayoutAlignment.Center) {
				if (heights < widthConstraint)
					heights = originalWidthConstraint;
			}

			return new SizeRequest (new Size(heights, descLabelHeight), new Size(realWidth, descLabelHeight));
		}

		protected override void LayoutChildren (double x, double y, double width, double height)
		{
			LayoutChildrenFromLeft (x, y, width, height);
		}

		void LayoutChildrenFromLeft (double x, double y, double width, double height)
		{
			var calcYPos = y;
			var calcXPos = x;

			var childSpacing = this.ChildSpacing;

			//Align the descLabel to the left

			var descLabelHeightA = 0.0;

			if (!sizeCache.ContainsKey (this._descLabel))
				OnMeasure (width, height);

			// Views are taken from the cache, not from Children, so only views measured since the
			// last clear are placed.
			var toLayout = from q in sizeCache
				where q.Key != this._descLabel
				select q;

			var chWidths = (from q in toLayout
				select q.Value.Request.Width).Sum ();

			// The centring offset leaves spacing out: for width 300 and the 80 and 60 views,
			// chWidths is 140 and the row starts at 80.
			if (this.ChildAlignment == LayoutAlignment.Center) {
				if (chWidths < width)
					calcXPos += (width - chWidths) / 2; 
			}

			foreach (var ch in toLayout) {
				if (calcXPos > width)
					break;

				if (calcYPos > height)
					break;

				Size chReq = ch.Value.Request;

				LayoutChildIntoBoundingRegion (
					ch.Key, 
					new Rectangle (
						calcXPos, 
						calcYPos, 
						chReq.Width, 
						chReq.Height));

				calcXPos = calcXPos + chReq.Width + childSpacing;
				descLabelHeightA = Math.Max (chReq.Height, descLabelHeightA);
			}

			// The label's width is the x position after the last placed view and its spacing, 240
			// in the example above.
			LayoutChildIntoBoundingRegion (
				this._descLabel, 
				new Rectangle (
					x, 
					y + descLabelHeightA, 
					calcXPos, 
					sizeCache[this._descLabel].Request.Height));
		}



		static void OnDescriptionTextChanged (BindableObject bindable, object oldValue, object newValue)
		{
		}
	}
}
