using System;
using System.Collections.Specialized;
using System.Linq;

using Xamarin.Forms;


namespace Xamarin.Velsavel.Controls
{
	/*
	 * Ok, big problem with ListViews being in the same view as other scrolling components on Windows Mobile, the horizontal scroll doesn't work
	 * so we need to generate a custom list view that can measure itself and allow scrolling of that ListView instead
	 * */
	public class ExpandingListView : ListView
	{
		/// <summary>
		/// Each template is measured only while its cached size is zero, so after one non-zero
		/// result it is not measured again.
		/// </summary>
		Size _headerContentSize = Size.Zero;
		Size _footerContentSize = Size.Zero;
		Size _itemContentSize = Size.Zero;

		public ExpandingListView ()
		{
			this.SeparatorVisibility = SeparatorVisibility.None;
		}

		public override SizeRequest GetSizeRequest(double widthConstraint, double heightConstraint)
		{
			// An explicit positive WidthRequest wins, and Fill takes the constraint. Otherwise the
			// unset negative WidthRequest passes through and is replaced by the constraint below.
			double widthRequest 
			    = (this.WidthRequest > 0) ? this.WidthRequest 
			    : (this.HorizontalOptions.Alignment == LayoutAlignment.Fill) ?  widthConstraint 
			    : this.WidthRequest;

			if (widthRequest < 0) {
			    widthRequest = widthConstraint;
			}

			if (this.HeaderTemplate != null && _headerContentSize == Size.Zero) {
				var c = this.HeaderTemplate.CreateContent ();
				try {
				    if (c is View) {
				        _headerContentSize = (c as View).GetSizeRequest(widthConstraint, heightConstraint).Request;
				    } else if (c is ViewCell){
				        _headerContentSize = (c as ViewCell).View.GetSizeRequest(widthConstraint, heightConstraint).Request;
				    }
				} catch {
					// If measuring fails, a fixed height of 80 is used. The size is then non-zero,
					// so the template is not retried.
					_headerContentSize = new Size (widthRequest, 80);
				}
			}

			if (this.FooterTemplate != null && _footerContentSize == Size.Zero) {
			    var c = this.FooterTemplate.CreateContent();
				try {
				    if (c is View) {
				        _footerContentSize = (c as View).GetSizeRequest(widthConstraint, heightConstraint).Request;
				    } else if (c is ViewCell){
				        _footerContentSize = (c as ViewCell).View.GetSizeRequest(widthConstraint, heightConstraint).Request;
				    }
				} catch {
					_footerContentSize = new Size (widthRequest, 80);
				}
			}

			var sizeConstraint = _headerContentSize.Height + _footerContentSize.Height;
			var itemHeight = (this.RowHeight > 0) ? this.RowHeight : 50;

			if (this.ItemsSource != null) {
				// Rows are counted by enumerating the whole source on every measure. With a 40
				// header, no footer, 5 items and RowHeight unset, the height is 40 + 5 * 50 = 290.
				var h = sizeConstraint + (((this.ItemsSource).OfType<object>().Count()) * itemHeight);
				// Minimum and request are the same full height, so the list asks to be laid out at
				// its entire content height.
				return new SizeRequest (new Size (widthRequest, h), new Size (widthRequest, h));
			} else
				return new SizeRequest (new Size (widthRequest, sizeConstraint), new Size (widthRequest, sizeConstraint));
		}

		INotifyCollectionChanged notifyitemssource;

		protected override void OnPropertyChanged (string propertyName = null)
		{
			// Clearing the selection raises this again with a null item, which the null check lets
			// through.
			if (propertyName == ListView.SelectedItemProperty.PropertyName) {
				if (this.SelectedItem != null)
					this.SelectedItem = null;
			}

			//Because data is retrieved from an external source, such as a server, a common programming error is to neglect to issue property changed notifications after the data collection has changed. 
			//http://developer.xamarin.com/recipes/cross-platform/xamarin-forms/networking/populating-a-list-view-with-json-data/
			if (propertyName == ListView.ItemsSourceProperty.PropertyName) {
				// The handler is detached only when the source becomes null.
				if (this.ItemsSource == null && notifyitemssource != null) {
					notifyitemssource.CollectionChanged -= notifyitemssource_CollectionChanged;
				}

				if (this.ItemsSource != null && (this.ItemsSource is INotifyCollectionChanged)) {
					notifyitemssource = this.ItemsSource as INotifyCollectionChanged;
					notifyitemssource.CollectionChanged += notifyitemssource_CollectionChanged;
				}
			}

			base.OnPropertyChanged (propertyName);
		}

		/// <summary>
		/// A change in item count changes the height that GetSizeRequest returns, so measure and
		/// the parent's layout are both redone.
		/// </summary>
		void notifyitemssource_CollectionChanged (object sender, NotifyCollectionChangedEventArgs e)
		{
			//Need to call this to re layout the stuff
			this.InvalidateMeasure ();
			(this.Parent as Layout)?.ForceLayout ();
		}

		protected override void OnChildRemoved(Element child)
		{
			if (child is VisualElement) {
				(child as VisualElement).Focused -= ExpandingListView_Focused;
			}

			base.OnChildRemoved (child);
		}

		//Some references I found on how ListView is implemented
		//https://github.com/xamarin/Xamarin.Forms/blob/0.19.2/Xamarin.Forms.Core/ListView.cs

		protected override void SetupContent (Cell content, int index)
		{
			base.SetupContent (content, index);
			content.Tapped += content_Tapped;
		}

		protected override void UnhookContent (Cell content)
		{
			// Detached before the base call, the reverse of the order in SetupContent.
			content.Tapped -= content_Tapped;
			base.UnhookContent (content);
		}

		void content_Tapped (object sender, EventArgs e)
		{
		}

		void ExpandingListView_Focused (object sender, FocusEventArgs e)
		{
		}
	}
}
