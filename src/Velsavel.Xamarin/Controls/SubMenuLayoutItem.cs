/*
 * A sub-menu button that shows an icon at offset (0,3) and is active and visible by default.
 * Setting IsActive to false clears the image source and hides the whole layout; setting it to true
 * restores the saved source and shows it again. While the item is active, a tap raises ItemTapped
 * and then Clicked. The title text is kept in a Label, and the icon size request is derived from
 * the item size.
 */
using System;
using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
	public class SubMenuLayoutItem : AbsoluteLayout
	{
		ImageSource iconImageSource;
		Image iconImage;
		Label title;
		Size iconSize;
		byte[] iconBytes;
		TapGestureRecognizer iconTapRecognizer;
		SubMenuLayoutItemOrientation orientation;

		bool isActive = true;

		public SubMenuLayoutItem(string title, ImageSource iconsource) : this(title, iconsource, Size.Zero, null)
		{
		}

		public SubMenuLayoutItem(string title, string iconResource, Size size) : this(title, ImageSource.FromResource(iconResource, null), size, null)
		{
		}

		public SubMenuLayoutItem(string title, ImageSource iconsource, Size size) : this(title, iconsource, size, null)
		{

		}

		public SubMenuLayoutItem(string title, ImageSource iconsource, EventHandler clicked) : this(title, iconsource, Size.Zero, clicked)
		{
		}

		public SubMenuLayoutItem(string title, ImageSource iconsource, Size size, EventHandler clicked)
		{
			iconTapRecognizer = new TapGestureRecognizer();
			iconTapRecognizer.Tapped += OnTapped;
			GestureRecognizers.Add (iconTapRecognizer);
			iconImageSource = iconsource;
			iconImage = new Image()
			{
				Source = iconsource
			};
			 
			this.title = new Label ()
			{
				Text = title
			};
			this.Title = title;
			// This setter runs even for Size.Zero, which gives a 0x0 request. The icon then
			// computes -5 or -10, which is clamped to -1 (no request).
			this.IconSize = size;

			if (clicked != null)
			{
				ItemTapped += clicked;
			}

			BackgroundColor = Color.Transparent;
			// The icon is placed at x 0, y 3 and keeps its own size.
			this.Children.Add (iconImage, new Point(0, 3));
		}

		public event EventHandler Clicked;
		public event EventHandler ItemTapped;

		public string Title
		{
			get
			{
				return this.title.Text;
			}
			set
			{
				this.title.Text = value;
			}
		}
		public bool IsActive
		{
			get
			{
				return this.isActive;
			}
			set
			{
				this.SetIsActive(value);
			}
		}
		/// <summary>
		/// Inside this class, assigning IsVisible goes through SetIsActive, so visibility and
		/// active state change together. Reading it returns the inherited base.IsVisible.
		/// </summary>
		bool IsVisible
		{
			get
			{
				return base.IsVisible;
			}
			set
			{
				this.SetIsActive(value);
			}
		}
		public Size IconSize
		{
			get
			{
				return this.iconSize;
			}
			set
			{
				this.SetSize(value);
			}
		}
		public SubMenuLayoutItemOrientation Orientation
		{
			get
			{
				return orientation;
			}
			set
			{
				orientation = value;
			}
		}

		/// <summary>
		/// Both events fire, ItemTapped first. Nothing fires while the item is inactive, and an
		/// inactive item is also hidden.
		/// </summary>
		void OnTapped(object sender, EventArgs e)
		{
			if (IsActive && ItemTapped != null)
			{
				ItemTapped(this, e);
			}

			if (IsActive && Clicked != null)
			{
				Clicked(this, e);
			}
		}

		void SetIsActive(bool state)
		{
			if(state)
			{
				// The source saved in iconImageSource is assigned again, which is what lets the
				// icon reappear after it was cleared on deactivation.
				this.iconImage.Source = this.iconImageSource;
				base.IsVisible = true;
				this.isActive = true;
			}
			else
			{
				this.iconImage.Source = null;
				base.IsVisible = false;
				this.isActive = false;
			}
		}

		void SetSize(Size size)
		{
			iconSize = size;
			this.HeightRequest = size.Height;
			this.WidthRequest = size.Width;

			// The icon is smaller than the item by 5 on phones and by 10 on other idioms. Example:
			// a 50x40 item on a phone gets a 45x35 icon, and on a tablet a 40x30 icon.
			int scaleHeight = (int)(size.Height - (Device.Idiom == TargetIdiom.Phone ? 5 : 10));
			int scaleWidth = (int)(size.Width - (Device.Idiom == TargetIdiom.Phone ? 5 : 10));

			// In Xamarin.Forms a request of -1 means unset. A result of -1 or less, for example a
			// size of 3 on a phone giving -2, is stored as -1.
			this.iconImage.HeightRequest = scaleHeight > -1 ? scaleHeight : -1;
			this.iconImage.WidthRequest = scaleWidth > -1 ? scaleWidth : -1;
		}

		Rectangle GetIconBounds()
		{
			return this.Bounds;
		}
	}
}
