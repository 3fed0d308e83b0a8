/*
 * A menu strip made of a title label followed by tappable image items, arranged as a row, or as a
 * column on phones when the space is taller than it is wide. AddMenuItem creates each item and
 * subscribes to its Tapped event. A tap first runs the item's own action and then is re-raised
 * through MenuItemTapped with the item in the event args. Items marked inactive are given a
 * zero-size rectangle and do not advance the position of later items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Velsavel.Controls;

namespace Xamarin.Velsavel.Controls
{

	public class PageMenuLayout: Layout<View>
	{

		public event EventHandler<PageMenuLayoutItemEventArgs> MenuItemTapped;

		Label menuLabel;

		public double Spacing {
			get;
			set;
		}

		public Size ItemSize {
			get;
			set;
		}

		public Thickness ItemPadding {
			get;
			set;
		}

		/// <summary>
		/// Filters out the title label, which is also a child.
		/// </summary>
		public IEnumerable<PageMenuLayoutItem> MenuItems {
			get {
				return this.Children.OfType<PageMenuLayoutItem> ();
			}
		}

		public string Title {
			get {
				return menuLabel.Text;
			}
			set {
				menuLabel.Text = value;
			}
		}

		public PageMenuLayout (string title)
		{
			// Phone values are smaller: padding (2,2), spacing 7 and 40x40 items, versus (5,2), 10
			// and 50x50 otherwise.
			ItemPadding = Device.Idiom == TargetIdiom.Phone ? new Thickness(2,2) : new Thickness (5, 2);
			Spacing = Device.Idiom == TargetIdiom.Phone ? 7 : 10;
			ItemSize = Device.Idiom == TargetIdiom.Phone ? new Size (40, 40) : new Size(50, 50);

			menuLabel = new Label {
				Text = title,
				TextColor = Xamarin.Forms.Color.White,
				FontAttributes = FontAttributes.Bold,
				FontSize = Device.Idiom == TargetIdiom.Phone ? 24 : 32
			};

			// The label is the first child, and Children.Count in the size request therefore
			// includes it.
			Children.Add (menuLabel);

		}

		public PageMenuLayoutItem AddMenuItem (string title, ImageSource imageSource,  Action<PageMenuLayoutItem> tapped) { 
			return AddMenuItem (title, imageSource, true, tapped);

		}

		/// <summary>
		/// Subscribing menuItemTapped lets this strip relay the item's taps; RemoveMenuItem removes
		/// that subscription again.
		/// </summary>
		public PageMenuLayoutItem AddMenuItem (string title, ImageSource imageSource, bool isActive, Action<PageMenuLayoutItem> tapped) {
			var item = new PageMenuLayoutItem (title, imageSource, isActive, tapped);

			item.Tapped += menuItemTapped;

			Children.Add (item);

			return item;

		}


		/// <summary>
		/// Removes only the first item whose title matches, and does nothing if there is no match;
		/// the measure is invalidated because the child count changed.
		/// </summary>
		public void RemoveMenuItem (string title) {

			var itemToRemove = MenuItems.FirstOrDefault (q => q.Title == title);

			if (itemToRemove != null) {
				
				Children.Remove (itemToRemove);

				itemToRemove.Tapped -= menuItemTapped;
				InvalidateMeasure ();
			}
			
		}

		public void UpdateLayout () {
			InvalidateLayout ();
		}

		void menuItemTapped(object sender, EventArgs e) {
			if (MenuItemTapped != null)
				MenuItemTapped (sender, new PageMenuLayoutItemEventArgs (sender as PageMenuLayoutItem));
		}

		protected override SizeRequest OnSizeRequest (double widthConstraint, double heightConstraint)
		{
			Size size;

			// On a phone with a width constraint larger than the height constraint, the result is
			// a column. With three items plus the label this gives a 40 x (40+7)x4 = 40x188
			// column. Otherwise the result is a row: for a tablet label 120 wide, 120 + 10 +
			// (50+10)x4 = 370 by 50.
			if (widthConstraint > heightConstraint && Device.Idiom == TargetIdiom.Phone) {
				//menu is vertical
				size = new Size (ItemSize.Width, (ItemSize.Height + Spacing) * Children.Count);

			} else {
				size = new Size (menuLabel.Measure(widthConstraint, heightConstraint).Request.Width + Spacing + (ItemSize.Width + Spacing) * Children.Count, ItemSize.Height);

			}
			return new SizeRequest (size);
		}


		protected override void LayoutChildren (double x, double y, double width, double height)
		{

			// Only menu items go through the loops. The label gets bounds only in the non-phone
			// branch, so on phones this method does not position it.
			var kids = Children.OfType<PageMenuLayoutItem>().ToList();

			// Phone column. Items shrink by the larger padding thickness, so padding (2,2) turns
			// 40x40 into 36x36, and they are centred horizontally. Each step adds Top, the item
			// height and 3 x vertical thickness: the start is 7, the first item sits at 9, the
			// position advances to 9+36+12 = 57, and the second item sits at 59.
			if (width < height && Device.Idiom == TargetIdiom.Phone) {
				var padding = (ItemPadding.VerticalThickness*3);
				var position = Spacing;
				for (int index = 0; index < kids.Count; index++) {
					// Inactive items are collapsed to a zero rectangle at the origin and take no
					// space.
					if (!kids [index].IsActive) {
						LayoutChildIntoBoundingRegion (kids [index], new Rectangle (0, 0, 0, 0));
						continue;
					}
					var itemSize = ItemSize.Width-Math.Max(ItemPadding.HorizontalThickness ,ItemPadding.VerticalThickness);
					var itemheight = ItemSize.Height-Math.Max(ItemPadding.HorizontalThickness ,ItemPadding.VerticalThickness);
					var itemx = (width - itemSize) / 2;
					position += ItemPadding.Top;
					LayoutChildIntoBoundingRegion (kids [index], new Rectangle (itemx, position, itemSize, itemheight));
					position += itemheight +padding;
				}

			} else {
				// Row. With tablet padding (5,2) the larger thickness is 10, so items are 40x40
				// and position starts at 10+5 = 15. Adding a label 120 wide gives 135, and the gap
				// becomes 4x10 = 40. The first item then lands at 140 and the second at
				// 140+40+40+5 = 225.
				var itemSize = ItemSize.Width-Math.Max (ItemPadding.HorizontalThickness, ItemPadding.VerticalThickness);
				var itemheight = ItemSize.Height- Math.Max (ItemPadding.HorizontalThickness , ItemPadding.VerticalThickness);
				var padding = (ItemPadding.HorizontalThickness*3);
				var position = Spacing + ItemPadding.Left;
				if (Device.Idiom != TargetIdiom.Phone) {

					var request = menuLabel.Measure (width, height);

					// The label sits at x 0, centred vertically at its measured size.
					LayoutChildIntoBoundingRegion (menuLabel, new Rectangle (0, (height - request.Request.Height) / 2, request.Request.Width, request.Request.Height));

					position += request.Request.Width;

					padding = ItemPadding.HorizontalThickness * 4;

				}

				for (int index = 0; index < kids.Count; index++) {
					if (!kids [index].IsActive) {
						LayoutChildIntoBoundingRegion (kids [index], new Rectangle (0, 0, 0, 0));
						continue;
					}
					var pos = (height - itemheight) / 2;
					position += ItemPadding.Left;
			
					LayoutChildIntoBoundingRegion (kids [index], new Rectangle (position, pos, itemSize, itemheight));
					position += itemSize +padding;


				}
			}
		}
	}

	public class PageMenuLayoutItemEventArgs: EventArgs {
		public PageMenuLayoutItem Item {
			get;
			private set;
		}

		public PageMenuLayoutItemEventArgs (PageMenuLayoutItem item) {
			Item = item;
		}
	}

	/// <summary>
	/// An image that acts as a menu item, with its own tap recognizer, a title used to look it up,
	/// and an active flag.
	/// </summary>
	public class PageMenuLayoutItem: Image
	{
		public event EventHandler Tapped;

		public string Title {
			get;
			private set;
		}

		public TapGestureRecognizer TapRecognizer {
			get;
			private set;
		}

		/// <summary>
		/// Read only by PageMenuLayout's layout; the tap handler does not check it. Changing it
		/// only stores the value, and the effect appears at the next layout pass.
		/// </summary>
		bool isActive = true;

		public bool IsActive {
			get {
				return isActive;
			}
			set {
				isActive = value;
			}
		}

		System.Action<PageMenuLayoutItem> TappedAction;

		public PageMenuLayoutItem (string title, ImageSource imageSource)
		{
			Title = title;
			this.Source = imageSource;

			TapRecognizer = new TapGestureRecognizer ();
			TapRecognizer.Tapped += TapRecognizer_Tapped;

			GestureRecognizers.Add (TapRecognizer);
		}

		/// <summary>
		/// The constructors chain: the two-argument one wires the recognizer, then this one stores
		/// the action, then the four-argument one sets IsActive.
		/// </summary>
		public PageMenuLayoutItem (string title, ImageSource imageSource, Action<PageMenuLayoutItem> tapped) : this(title, imageSource) {
			TappedAction = tapped;
		}

		public PageMenuLayoutItem (string title, ImageSource imageSource, bool isActive, Action<PageMenuLayoutItem> tapped) : this(title, imageSource, tapped) {
			IsActive = isActive;
		}

		/// <summary>
		/// The item's own action runs before Tapped, so PageMenuLayout's MenuItemTapped fires after
		/// it.
		/// </summary>
		void TapRecognizer_Tapped (object sender, EventArgs e)
		{
			if (TappedAction != null)
				TappedAction (this);

			if (Tapped != null) {
				Tapped (this, e);
			}
		}

		protected override void OnPropertyChanged (string propertyName = null)
		{
			base.OnPropertyChanged (propertyName);
		}
	}
}
