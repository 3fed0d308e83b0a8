/*
 * A page that records the screen's dimensions in static properties and sets its top padding by
 * idiom, orientation and platform. It reports orientation changes and back-button presses to a
 * PageMasterLayout content when one is present. Keyboard state and size arrive through public
 * virtual methods: the state is relayed to KeyboardStateChanged subscribers and the size is
 * stored. GetRecommendedTileWidth derives a tile width from a display service or from the stored
 * static sizes.
 */
using System;
using Xamarin.Forms;
using Xamarin.Velsavel.Services;

namespace Xamarin.Velsavel.Controls
{
	/// <summary>
	/// Carries the new keyboard state; only the constructor sets it.
	/// </summary>
	public class KeyboardEventArgs: EventArgs {
		public KeyboardState State {
			get;
			private set;
		}

		public KeyboardEventArgs (KeyboardState newState) {
			State = newState;
		}
	}

	public class MasterLayoutContentPage : ContentPage
	{
		public event EventHandler<KeyboardEventArgs> KeyboardStateChanged;
		/// <summary>
		/// Static, so every page instance shares it, and the most recent size allocation on any
		/// page overwrites it.
		/// </summary>
		public static double ScreenWidth {
			get;
			private set;
		}

		public static double ScreenHeight {
			get;
			private set;
		}

		public Size KeyboardSize {
			get {
				return keyboardSize;
			}
		}

		Size keyboardSize = Size.Zero;

		Size currentDisplaySize = Size.Zero;

		public bool CancelsTouchesInView = true;

		public MasterLayoutContentPage ()
		{
		}

		public virtual void OnKeyboardEvent (KeyboardState newState) {
			if (KeyboardStateChanged != null) {
				KeyboardStateChanged (this, new KeyboardEventArgs (newState));
			}
		}

		public virtual void OnKeyboardSizeChanged (Size newsize) {
			keyboardSize = newsize;
		}


		/// <summary>
		/// Does nothing unless Content is a PageMasterLayout.
		/// </summary>
		public virtual void OnScreenRotate (ViewOrientation newState) {
			if (this.Content is PageMasterLayout) {
				(this.Content as PageMasterLayout).OnScreenRotate (newState);
			}
		}


		protected override void OnSizeAllocated (double width, double height) {
			// Max and Min make ScreenHeight the longer side whatever the orientation: an
			// allocation of 1024x768 stores height 1024 and width 768.
			ScreenHeight = Math.Max (width, height);
			ScreenWidth = Math.Min (width, height);

			DebugXamarin.Write("MasterLayoutContentPage: Size allocated {0}x{1}", width, height);

			if (width > height) {
				// Device.OnPlatform(25,0,0) yields 25 on iOS and 0 on Android and Windows Phone.
				// Phones in landscape get no top padding, while every other case gets the platform
				// value.
				this.Padding = Device.Idiom == TargetIdiom.Phone ? new Thickness (0, 0, 0, 0) : new Thickness (0, Device.OnPlatform(25,0,0), 0, 0);
			}
			else {
				this.Padding = Device.Idiom == TargetIdiom.Phone ? new Thickness (0, Device.OnPlatform(25,0,0),0, 0) : new Thickness (0, Device.OnPlatform(25,0,0), 0, 0);
			}

			var size = new Size (width, height);

			// Rotation is reported only when the size differs from the last one seen. The first
			// non-zero allocation therefore always reports, and a square size counts as portrait.
			if (currentDisplaySize.Height != size.Height || currentDisplaySize.Width != size.Width) {

				currentDisplaySize = size;

				if (width > height) {
					OnScreenRotate (ViewOrientation.Landscape);
				} else {
					OnScreenRotate (ViewOrientation.Portrait);
				}
			}

			base.OnSizeAllocated(width, height);


		}

		/// <summary>
		/// When the content is a PageMasterLayout, it handles the press and true is returned so the
		/// platform default does not run.
		/// </summary>
		protected override bool OnBackButtonPressed () {
			var master = this.Content as PageMasterLayout;
			if (master == null)
				return base.OnBackButtonPressed ();

			master.OnHandleBackButtonPress ();
			return true;
		}

		protected override void OnChildAdded (Element child) {
			base.OnChildAdded (child);
		}


		/// <summary>
		/// Uses the IDisplayService size when one is registered, and otherwise the static values
		/// from the last allocation. Tablets wider than 800 get 400; everything else gets width
		/// minus 10, so a width of 360 gives 350. With no allocation yet and no service, the width
		/// is 0 and the result is -10.
		/// </summary>
		public static double GetRecommendedTileWidth () {

			var screenWidth = ScreenWidth;
			var screenHeight = ScreenHeight;

			var displayService = DependencyService.Get<IDisplayService> ();

			if (displayService != null) {
				var displaySize = displayService.GetDisplaySize ();
				screenWidth = displaySize.Width;
				screenHeight = displaySize.Height;
			}

			if (Device.Idiom == TargetIdiom.Tablet) {
				if (screenWidth > 1200) {
					return 400;
				} else if (screenWidth > 800) {
					return 400;
				}

			}

			return screenWidth-10;

		}
	}
}
