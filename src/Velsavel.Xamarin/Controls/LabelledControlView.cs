/*
 * Lays out a title label over a description label in a left column, with a caller-supplied view
 * right-aligned beside them. Measuring fills a per-view cache of size requests that layout then
 * reads, so a measure pass must come before anything is placed. Text changes, binding-context
 * changes and child re-measures clear the cache through the overridden InvalidateMeasure, and new
 * constraints clear it at the start of the next measure.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
	public class LabelledControlView : Layout<View>
	{
		/// <summary>
		/// Constraints from the previous measure; when the next measure gets different ones, every
		/// cached size is dropped.
		/// </summary>
		double _widthConstraint;
		double _heightConstraint;

		/// <summary>
		/// OnMeasure fills all three entries in one pass, which LayoutChildren relies on when it
		/// reads the label entries after finding the child view's.
		/// </summary>
		readonly Dictionary<View, SizeRequest> sizeCache = new Dictionary<View, SizeRequest>(3);

		public LabelledControlView (View childView)
		{
			this._childView = childView;

			this._titleLabel = new Label 
			{
				FontSize = ViewConstants.FontSizeItemTitle,
				FontAttributes = FontAttributes.Bold,
				TextColor = ViewConstants.FontColor,
				BindingContext = this
			};

			this._descLabel = new Label 
			{
				FontSize = ViewConstants.FontSizeItemDescription,
				FontAttributes = FontAttributes.None,
				TextColor = ViewConstants.FontColorItemDescription,
				BindingContext = this
			};

			this._titleLabel.SetBinding(Label.TextProperty, "TitleText");
			this._descLabel.SetBinding(Label.TextProperty, "DescriptionText");

			this._titleLabel.MinimumHeightRequest = 22;
			this._descLabel.MinimumHeightRequest = 17;

			this.Children.Add (this._titleLabel);
			this.Children.Add (this._descLabel);

			this.Children.Add (this._childView);
		}

		double _leftColWidth;

		Label _titleLabel, _descLabel;
		View _childView;

		public static readonly BindableProperty TitleTextProperty = 
			BindableProperty.Create ("TitleText", typeof (string), typeof (LabelledControlView),
				defaultValue: default(string),
				propertyChanged: OnTitleTextChanged);

		public string TitleText {
			get { return (string)GetValue (TitleTextProperty); }
			set { SetValue (TitleTextProperty, value); }
		}

		public static readonly BindableProperty DescriptionTextProperty = 
			BindableProperty.Create ("DescriptionText", typeof (string), typeof (LabelledControlView),
				defaultValue: default(string),
				propertyChanged: OnDescriptionTextChanged);

		public string DescriptionText {
			get { return (string)GetValue (DescriptionTextProperty); }
			set { SetValue (DescriptionTextProperty, value); }
		}

		protected override void OnChildMeasureInvalidated()
		{
			base.OnChildMeasureInvalidated();
			InvalidateMeasure();
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			InvalidateMeasure();
		}

		/// <summary>
		/// Clearing the cache first makes the next OnMeasure re-measure every child instead of
		/// reusing stale sizes.
		/// </summary>
		protected override void InvalidateMeasure()
		{
			sizeCache.Clear();
			base.InvalidateMeasure();
		}

		protected override SizeRequest OnMeasure (double widthConstraint, double heightConstraint)
		{
			if (this.WidthRequest > -1) {
				if (widthConstraint > this.WidthRequest)
					widthConstraint = this.WidthRequest;

			}

			if (widthConstraint != _widthConstraint || heightConstraint != _heightConstraint)
				sizeCache.Clear ();

			if (!sizeCache.ContainsKey (this._childView))
				sizeCache [this._childView] = this._childView.Measure (widthConstraint, heightConstraint);

			// The left column gets whatever width the child view leaves, but never less than 100:
			// with a 300 constraint and a 120-wide child it is 180; with a 250-wide child it is
			// raised to 100 and the requested width becomes 350, wider than the constraint.
			var possibleLeftWidth = widthConstraint - sizeCache [this._childView].Request.Width;
			if (possibleLeftWidth < 0) possibleLeftWidth = 0;
			if (possibleLeftWidth < 100) possibleLeftWidth = 100;

			_widthConstraint = widthConstraint;
			_heightConstraint = heightConstraint;
			_leftColWidth = possibleLeftWidth;

			if (!sizeCache.ContainsKey (this._titleLabel))
				sizeCache [this._titleLabel] = this._titleLabel.Measure (possibleLeftWidth, heightConstraint);
			
			if (!sizeCache.ContainsKey (this._descLabel))
				sizeCache [this._descLabel] = this._descLabel.Measure (possibleLeftWidth, heightConstraint);

			// Height is whichever is taller: the child view, or the title and description stacked.
			var calcHeight = Math.Max (sizeCache [this._childView].Request.Height, (sizeCache [this._titleLabel].Request.Height + sizeCache [this._descLabel].Request.Height));

			var calcWidth = possibleLeftWidth + sizeCache [this._childView].Request.Width;
			var trueWidthOfControl = calcWidth;

			// An expanding view requests the full constraint while reporting its content width as
			// the minimum.
			if (this.HorizontalOptions.Expands && calcWidth < widthConstraint)
				calcWidth = widthConstraint;
			
			return new SizeRequest (new Size(calcWidth, calcHeight), new Size(trueWidthOfControl, calcHeight));
		}

		protected override void LayoutChildren (double x, double y, double width, double height)
		{
			if (this.WidthRequest > -1) {
				if (width > this.WidthRequest)
					width = this.WidthRequest;

			}

			// Without a cached measurement nothing is placed in this pass; invalidating asks for a
			// new measure first.
			if (!sizeCache.ContainsKey (this._childView)) {
				this.InvalidateMeasure ();
				return;
			}

			// The child view is right-aligned; if it is wider than the available width, it starts
			// at x and the left column collapses to zero width, with no 100 minimum here.
			var calcXPos = x + (width - sizeCache [this._childView].Request.Width);
			var possibleLeftWidth = width - sizeCache [this._childView].Request.Width;

			if (calcXPos > (x + width))
				calcXPos = x;

			if (calcXPos < x)
				calcXPos = x;
			
			if (possibleLeftWidth < 0) possibleLeftWidth = 0;

			LayoutChildIntoBoundingRegion (
				this._titleLabel, 
				new Rectangle (
					x, 
					y, 
					possibleLeftWidth, 
					(sizeCache[this._titleLabel].Request.Height > 0) ? sizeCache[this._titleLabel].Request.Height : this._titleLabel.MinimumHeightRequest));

			// The description sits directly below the title's cached height, even when the title
			// fell back to its minimum height.
			LayoutChildIntoBoundingRegion (
				this._descLabel, 
				new Rectangle (
					x, 
					y + sizeCache[this._titleLabel].Request.Height, 
					possibleLeftWidth, 
					(sizeCache[this._descLabel].Request.Height > 0) ? sizeCache[this._descLabel].Request.Height : this._descLabel.MinimumHeightRequest));

			LayoutChildIntoBoundingRegion (
				this._childView, 
				new Rectangle (
					calcXPos, 
					y,
					sizeCache[this._childView].Request.Width, 
					sizeCache[this._childView].Request.Height));
		}

		static void OnTitleTextChanged (BindableObject bindable, object oldValue, object newValue)
		{
			// Only non-null values trigger a re-measure, so clearing the text keeps the previous
			// layout until something else invalidates it.
			if (bindable is LabelledControlView) {
				if (newValue != null) {
					(bindable as LabelledControlView).InvalidateMeasure ();
				}
			}
		}

		static void OnDescriptionTextChanged (BindableObject bindable, object oldValue, object newValue)
		{
			if (bindable is LabelledControlView) {
				if (newValue != null) {
					(bindable as LabelledControlView).InvalidateMeasure ();
				}
			}
		}
	}
}
