/*
 * An icon-only menu tile that draws one centered image, dims it to 40% opacity while inactive, and
 * sends each tap to one of two events depending on that state. Every shorter constructor passes
 * its arguments down to the five-argument one. That constructor attaches a tap recognizer to the
 * whole layout, builds the image, applies an optional size and then the inactive state. Shake
 * posts a short left-right wobble of the icon to the main thread and uses the isAnimating flag so
 * that only one wobble runs at a time.
 */
using System;
using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
	public class MenuLayoutItem : AbsoluteLayout
	{
		Image iconImage;
		Size iconSize;
		string iconSource = "Icon.png";
		byte[] iconBytes;
		TapGestureRecognizer iconTapRecognizer;
		Color inactiveColor = Color.FromHex("353535");
		static Size UnknownSize = new Size(-1,-1);
		bool isActive = false;
		bool isAnimating = false;

		ImageSource activeImageSource = null;

		/// <summary>
		/// The resource is loaded with a null assembly argument.
		/// </summary>
		public MenuLayoutItem(string title, string iconresource) : this(title, ImageSource.FromResource(iconresource, null))
		{
		}

		public MenuLayoutItem(string title, ImageSource iconsource) : this(title, iconsource, Size.Zero)
		{
		}

		public MenuLayoutItem(string title, ImageSource iconsource, Size size) : this(title, iconsource, size, null, null)
		{

		}

		public MenuLayoutItem(string title, ImageSource iconsource, EventHandler clicked, EventHandler activeclicked) : this(title, iconsource, Size.Zero, clicked, activeclicked)
		{
		}

		public MenuLayoutItem(string title, ImageSource iconsource, Size size, EventHandler clicked, EventHandler activeclicked)
		{
			Title = title;
			activeImageSource = iconsource;
			iconTapRecognizer = new TapGestureRecognizer();
			iconTapRecognizer.Tapped += OnTapped;
			GestureRecognizers.Add (iconTapRecognizer);
			iconImage = new Image()
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
			};

			iconImage.Source = activeImageSource;

			Children.Add (iconImage);

			// Size.Zero means no size request is set, so the layout sizes itself.
			if (size != Size.Zero)
			{
				SetSize(size);
			}
			// The isActive field starts as false, so a new item shows its icon at 0.4 opacity.
			SetIsActive(isActive);

			if (clicked != null)
			{
				ItemTapped += clicked;
			}

			if (activeclicked != null)
			{
				ItemTappedWhenActive += activeclicked;
			}
		}

		public event EventHandler ItemTapped;
		public event EventHandler ItemTappedWhenActive;

		public void Shake()
		{
			// A Shake call made while a wobble is still running is ignored; the flag is cleared
			// only in the last continuation.
			if(isAnimating) return;
			isAnimating = true;
			Device.BeginInvokeOnMainThread(delegate()
			{
				double leftWobble = -25.0;
				double rightWobble = 25.0;
				iconImage.Rotation = 0;
						// RelRotateTo rotates relative to the current angle, so the icon goes from
						// 0 to -25 degrees and then +25 degrees back to 0, 100 ms for each step. A
						// ContinueWith continuation may run off the UI thread, so each next step
						// is posted back to the main thread.
						iconImage.RelRotateTo(leftWobble, 100, Easing.Linear).ContinueWith(task1 =>
						{
							Device.BeginInvokeOnMainThread(delegate()
							{
								iconImage.RelRotateTo(rightWobble, 100, Easing.Linear).ContinueWith(task2 =>
								{
									// Resets the rotation and translation to zero, in case the
									// relative rotations did not return exactly to 0.
									SetImageLocation(0, 0, 0);
									isAnimating = false;
									});
							});
						});
			});
		}

		public string Title { get; set; }

		public bool IsActive
		{
			get { return this.isActive; }
			set
			{
				this.SetIsActive(value);
			}
		}
		public Size IconSize
		{
			get { return iconSize; }
			set
			{
				this.SetSize(value);
				// After a resize, the opacity that matches the current active state is applied
				// again.
				SetIsActive (isActive);
			}
		}

		/// <summary>
		/// Raises the same event a real tap would, with empty EventArgs, so the same active-state
		/// check applies.
		/// </summary>
		public void ForceIconTapped()
		{
			OnTapped(this, new EventArgs());
		}

		void SetImageLocation(double x, double y, double rotation)
		{
			Device.BeginInvokeOnMainThread(delegate()
			{
				iconImage.Rotation = rotation;
				iconImage.TranslationX = x;
				iconImage.TranslationY = y;
			});
		}

		/// <summary>
		/// An inactive item raises only ItemTapped and an active one raises only
		/// ItemTappedWhenActive. If the handler for the current state is null, nothing fires, and
		/// the other event is not used in its place.
		/// </summary>
		void OnTapped(object sender, EventArgs e)
		{
			if (!IsActive && ItemTapped != null)
			{
				ItemTapped(this, e);
				return;
			}

			if (IsActive && ItemTappedWhenActive != null)
			{
				ItemTappedWhenActive(this, e);
			}
		}

		/// <summary>
		/// Changes only the opacity and the field, and raises no event.
		/// </summary>
		void SetIsActive(bool state)
		{
			if (state)
			{
				this.iconImage.Opacity = 1;
				isActive = true;
			}
			else
			{
				this.iconImage.Opacity = 0.4;
				isActive = false;
			}
		}

		/// <summary>
		/// The size request goes on the layout itself, not on the image; the image stays centered
		/// inside it through its CenterAndExpand options.
		/// </summary>
		void SetSize(Size size)
		{
			iconSize = size;
			this.HeightRequest = size.Height;
			this.WidthRequest = size.Width;
		}

		protected override void LayoutChildren(double x, double y, double width, double height)
		{
			base.LayoutChildren(x, y, width, height);
		}

		Rectangle GetIconBounds()
		{
			return this.Bounds;
		}

		/// <summary>
		/// Example: 180 degrees gives about 3.14159 radians.
		/// </summary>
		float Radians(float degrees)
		{
			return (float)(degrees * Math.PI) / 180.0f;
		}
	}
}
