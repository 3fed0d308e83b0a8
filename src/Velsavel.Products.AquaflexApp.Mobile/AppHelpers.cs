/*
 * Supplies shared colours, idiom-dependent sizes, platform service lookups and factory methods
 * that build Xamarin.Forms rows, cards and headings for the app's settings, device and sensor
 * screens. The extension methods on VelsavelApp pass startup, suspend and resume events to the
 * main view on background tasks. Service getters resolve platform implementations through
 * DependencyService once and cache what they find. The view factories read the size and colour
 * members at call time and mostly bind by path only, so the caller or a hosting list must supply
 * each view's BindingContext. The nested converter turns data type names into localized axis
 * labels for the sensor list items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Velsavel.Products;
using Velsavel.Products.AquaflexApp;
using Velsavel.Products.AquaflexApp.Mobile.Services;
using Velsavel.Products.AquaflexApp.Mobile.Views;
using Xamarin.Forms;
using Xamarin.Velsavel.Controls;

namespace Velsavel.Products.AquaflexApp
{
	/// <summary>
	/// Static, so every member is shared app-wide; the cached service fields below hold their
	/// values for the life of the process once they are resolved.
	/// </summary>
	public static class AppHelpers
	{
		/// <summary>
		/// Base palette built from hex strings when the class is first initialized; the button
		/// colours below alias these values.
		/// </summary>
		public static readonly Color ColorRed = Color.FromHex ("db4336");
		public static readonly Color ColorBlue = Color.FromHex ("4985e7");
		public static readonly Color ColorLightBlue = Color.FromHex ("9bd8e4");
		public static readonly Color ColorGreen = Color.FromHex ("15a663");
		public static readonly Color ColorYellow = Color.FromHex ("e8b22e");
		public static readonly Color ColorLightRed = Color.FromHex ("F08080");
		public static readonly Color ColorSkyBlue = Color.FromHex ("d6ebf2");

		/// <summary>
		/// Static initializers run in textual order, so these aliases must stay below the base
		/// colours they copy; moved above them, they would capture the default Color instead.
		/// </summary>
		public static readonly Color ButtonColorRed = ColorRed;
		public static readonly Color ButtonColorBlue = ColorBlue;
		public static readonly Color ButtonColorLightBlue = ColorLightBlue;
		public static readonly Color ButtonColorGreen = ColorGreen;
		public static readonly Color ButtonColorYellow = ColorYellow;
		public static readonly Color ButtonTextColor = Color.White;

		public static readonly Color FontColor = Color.Black;
		public static readonly Color FontColorItemDescription = Color.Gray;

		/// <summary>
		/// Sixteen name-to-colour pairs; an indexer lookup must use a key exactly as written here,
		/// because a missing key throws KeyNotFoundException.
		/// </summary>
		public static readonly Dictionary<string, Color> SensorTraceNameColors = new Dictionary<string, Color>
		{
			{ "Aqua", Color.Aqua },
			{ "Black", Color.Black },
			{ "Blue", Color.Blue },
			{ "Fucshia", Color.Fuchsia },
			{ "Gray", Color.Gray },
			{ "Green", Color.Green },
			{ "Lime", Color.Lime },
			{ "Maroon", Color.Maroon },
			{ "Navy", Color.Navy },
			{ "Olive", Color.Olive },
			{ "Purple", Color.Purple },
			{ "Red", Color.Red },
			{ "Silver", Color.Silver },
			{ "Teal", Color.Teal },
			{ "White", Color.White },
			{ "Yellow", Color.Yellow }
		};

		/// <summary>
		/// Holds the text form produced by Color.ToString, not the names used as keys in
		/// SensorTraceNameColors, so a comparison against it must use the same formatting.
		/// </summary>
		public static readonly List<string> SensorTraceColors = new List<string>
		{
			Color.Aqua.ToString(),
			Color.Blue.ToString(),
			Color.Fuchsia.ToString(),
			Color.Green.ToString(),
			Color.Lime.ToString(),
			Color.Teal.ToString(),
			Color.Yellow.ToString(),
			Color.Orange.ToString(),
			Color.Red.ToString(),
			Color.Maroon.ToString(),
			Color.Gray.ToString(),
			Color.Black.ToString(),
		};

		/// <summary>
		/// Created once during the class's static initialization, before any member of AppHelpers
		/// is first used.
		/// </summary>
		static Velsavel.Products.SI177.MockConnectableDeviceManager _testDeviceManager = new Velsavel.Products.SI177.MockConnectableDeviceManager();

		/// <summary>
		/// Returns the page on top of the navigation stack; the as-cast and ?. give null when the
		/// application's MainPage is not a NavigationPage, for example a bare ContentPage.
		/// </summary>
		static Page MainPage
		{
			get
			{
				return (Application.Current.MainPage as NavigationPage)?.CurrentPage;
			}
		}

		/// <summary>
		/// Each cast in the chain yields null on a mismatch, so this is null unless the current
		/// page is a MasterLayoutContentPage whose Content is a MainPageMasterLayout; it is
		/// recomputed on every access.
		/// </summary>
		public static MainPageMasterLayout MainView => (MainPage as MasterLayoutContentPage)?.Content as MainPageMasterLayout;
		
		/// <summary>
		/// Builds a new bold Font on each access from FontSizeBody, so it is 14 on phones and 16 on
		/// every other idiom.
		/// </summary>
		public static Font FontItemButton { get { return Font.SystemFontOfSize(FontSizeBody, FontAttributes.Bold); } }
		/// <summary>
		/// Evaluates to 45 on every idiom; several row layouts use it as their fixed button and
		/// colour box height.
		/// </summary>
		public static double ButtonInlineHeight { get { return Device.Idiom == TargetIdiom.Phone ? 45 : 45; } }
		/// <summary>
		/// Default width for inline buttons and pickers: 85 on phones and 100 otherwise.
		/// MakeButtonItem and the picker factories fall back to this value.
		/// </summary>
		public static double ButtonInlineMinWidth { get { return Device.Idiom == TargetIdiom.Phone ? 85 : 100; } }

		/// <summary>
		/// Each size getter checks Device.Idiom on every read, so a view gets the phone or
		/// non-phone value in effect when it is built.
		/// </summary>
		public static double FontSizeBody { get { return Device.Idiom == TargetIdiom.Phone ? 14 : 16; } }
		public static double FontSizeItemTitle { get { return Device.Idiom == TargetIdiom.Phone ? 16 : 18; } }
		public static double FontSizeItemValue { get { return Device.Idiom == TargetIdiom.Phone ? 24 : 32; } }
		public static double FontSizeItemDescription { get { return Device.Idiom == TargetIdiom.Phone ? 12 : 14; } }
		public static double FontSizeButtonText { get { return Device.Idiom == TargetIdiom.Phone ? 12 : 14; } }

		/// <summary>
		/// Largest text size, used by MakeAreaHeading and MakeAreaHeadingBinded: 20 on phones, 30
		/// elsewhere.
		/// </summary>
		public static double FontSizeAreaHeading { get { return Device.Idiom == TargetIdiom.Phone ? 20 : 30; } }

		/// <summary>
		/// Because of the Conditional attribute, builds without the DEBUG symbol drop every call to
		/// this method, including evaluation of its arguments.
		/// </summary>
		[System.Diagnostics.Conditional ("DEBUG")]
		public static void Debug (string format, params object[] args)
		{
			// Forwards the format and arguments unchanged to Velsavel.Debug.WriteLine.
			Velsavel.Debug.WriteLine (format, args);
		}

		/// <summary>
		/// This is the main ineraction point for the application startup
		/// </summary>
		public static Xamarin.Forms.Application GetMainApp(this VelsavelApp app)
		{
			// Constructs a new App on each call; no instance is cached here.
			return new App();
		}
		
		/// <summary>
		/// Finishes the application startup by handling errors in the database or license checks.
		/// Active when the progress slides indicates that it is time to move from progress slide to main menu
		/// </summary>
		/// <param name="message">If not null, then there was a problem with startup, an error or license issue</param>
		public static void ApplicationInitFailed (this VelsavelApp app, String message)
		{
			// Only writes a debug line; it changes no UI. A null message concatenates as an empty
			// string.
			Velsavel.Debug.WriteLine ("VelsavelApp ApplicationInitFailed() with " + message);
		}
		
		/// <summary>
		/// Completes the application startup by handling errors in the database or license checks.
		/// Active when the progress slides indicates that it is time to move from progress slide to main menu
		/// </summary>
		public static void ApplicationInitComplete(this VelsavelApp app)
		{
			// When the main view is not in place yet, the event is dropped. Otherwise MainView's
			// handler runs on a thread-pool thread via Task.Run, so it must marshal any UI work
			// itself.
			if( MainView != null ) {
				// The continuation runs whether the task completed or faulted, and passes the task
				// with a context label to Velsavel.Debug.WriteException, so no exception escapes
				// to the caller.
				Task.Run (() => {
					MainView.ApplicationInitComplete();
				}).ContinueWith(t => Velsavel.Debug.WriteException(t, "VelsavelApp ApplicationInitComplete()"));
			}
		}
		/// <summary>
		/// Called when the Xamarin application is suspended
		/// Used to send evenmt to disconnect interfaces
		/// </summary>
		public static void ApplicationSuspended(this VelsavelApp app)
		{
			// Same pattern as ApplicationInitComplete: skipped when MainView is null, otherwise
			// run in the background with the outcome handed to WriteException.
			if( MainView != null ) { 
				Task.Run (() => {
					MainView.ApplicationSuspended ();
				}).ContinueWith(t => Velsavel.Debug.WriteException(t, "VelsavelApp ApplicationSuspended()"));
			}
		}
		
		/// <summary>
		/// Called when the Xamarin application is resumed
		/// Used to send evenmt to reconnect interfaces
		/// </summary>
		public static void ApplicationResumed(this VelsavelApp app)
		{
			// Mirrors ApplicationSuspended for the resume event, with the same null guard and
			// background dispatch.
			if( MainView != null ) { 
				Task.Run (() => {
					MainView.ApplicationResumed ();
				}).ContinueWith(t => Velsavel.Debug.WriteException(t, "VelsavelApp ApplicationResumed()"));
			}
		}

		/// <summary>
		/// Cache for the resolved device manager; it stays null until DependencyService returns an
		/// implementation.
		/// </summary>
		static IConnectableDeviceManager connectableDeviceManager;
		/// <summary>
		/// Unlike the other getters this is not an extension method. Any exception from the lookup
		/// is swallowed, and a null result is not cached, so each call retries until an
		/// implementation is registered. Callers must handle null.
		/// </summary>
		public static IConnectableDeviceManager GetConnectableDeviceManager()
		{
			if (connectableDeviceManager == null)
			{
				try
				{
					connectableDeviceManager = Xamarin.Forms.DependencyService.Get<IConnectableDeviceManager>();
				}
				catch
				{
					// Not available
				}
			}

			return connectableDeviceManager;
		}

		static IBluetoothManager bluetoothManager;
		/// <summary>
		/// Uses the same lazy cache as the other getters, but never returns null. When no platform
		/// implementation is found it returns a new DummyBluetoothManager, which is not cached, so
		/// each such call retries the lookup and gets a different dummy instance.
		/// </summary>
		public static IBluetoothManager GetBluetoothManager(this VelsavelApp app)
		{
			if( bluetoothManager == null ) { 
				try {
					bluetoothManager = Xamarin.Forms.DependencyService.Get<IBluetoothManager>();
				}
				catch {
					// Not available
				}
			}
			if( bluetoothManager == null ) {
				return new DummyBluetoothManager();
			}
			return bluetoothManager;
		}

		static IWifiManager wifiManager;
		/// <summary>
		/// Behaves like GetBluetoothManager: a cached platform implementation when one is
		/// registered, otherwise a fresh, uncached DummyWifiManager on every call.
		/// </summary>
		public static IWifiManager GetWifiManager(this VelsavelApp app)
		{
			if( wifiManager == null ) { 
				try {
					wifiManager = Xamarin.Forms.DependencyService.Get<IWifiManager>();
				}
				catch {
					// Not available
				}
			}
			if( wifiManager == null ) {
				return new DummyWifiManager();
			}
			return wifiManager;
		}

		static ISendMailService emailService;
		/// <summary>
		/// Unlike the Bluetooth and Wi-Fi getters, this returns null when no implementation is
		/// registered, so callers must check before sending.
		/// </summary>
		public static ISendMailService GetEmailService(this VelsavelApp app)
		{
			if (emailService == null) { 
				try {
					emailService = Xamarin.Forms.DependencyService.Get<ISendMailService> ();
				}
				catch {
					// Not available
					// Not required, if we dont have email this will never be called from UI
				}
			}
			return emailService;
		}


		static IVelsavelIO velsavelIO;
		/// <summary>
		/// Returns null when no IVelsavelIO implementation is registered, and retries the lookup on
		/// later calls because null is not cached.
		/// </summary>
		public static IVelsavelIO GetVelsavelIO(this VelsavelApp app)
		{
			if (velsavelIO == null) { 
				try {
					velsavelIO = Xamarin.Forms.DependencyService.Get<IVelsavelIO> ();
				}
				catch {
					// Not available
					// Not required, if we dont have io this will never be called from UI
				}
			}
			return velsavelIO;
		}

		static IErrorReporting errorReporter;
		/// <summary>
		/// May return null; lookup failures are swallowed, and the lookup repeats until a reporter
		/// is found.
		/// </summary>
		public static IErrorReporting GetErrorReporter(this VelsavelApp app)
		{
			if( errorReporter == null ) { 
				try {
					errorReporter = Xamarin.Forms.DependencyService.Get<IErrorReporting> ();
				} 
				catch {
					// Not available
				}
			}
			return errorReporter;
		}

		/// <summary>
		/// Passes a factory rather than an open stream, so the embedded resource is opened each
		/// time the image source loads. Problems with the filename only show up at that point, not
		/// when this method is called.
		/// </summary>
		public static ImageSource GetImageSource(string filename)
		{
			return
				ImageSource.FromStream(
					() => ResourceLoader.GetEmbeddedResourceStream(filename)
				);
		}

		/// <summary>
		/// Delegates straight to AsyncHelpers.BeginInvokeOnMainThreadAsync and returns its task
		/// unchanged.
		/// </summary>
		public static Task BeginInvokeOnMainThreadAndWaitAsync(Action action)
		{
			return AsyncHelpers.BeginInvokeOnMainThreadAsync(action);
		}

		/// <summary>
		/// Returns the task from Page.DisplayAlert, whose result is true when the accept button is
		/// chosen. The calling thread waits only until the main thread has started the alert and
		/// stored its task, not for the user's answer; callers await the returned task for that.
		/// </summary>
		public static Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
		{
			Task<bool> alertTask = null;

			// The using block disposes the event only after WaitOne returns, which happens after
			// the main-thread lambda has called Set, so the lambda never signals a disposed event.
			using (ManualResetEvent waitFor = new ManualResetEvent(false))
			{
				// On the UI thread the alert is shown directly; queuing it and then blocking this
				// same thread on WaitOne would never let the queued work run.
				if (VelsavelApp.IsUiThread)
				{
					alertTask = MainPage.DisplayAlert(title, message, accept, cancel);
				}
				else
				{
					Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
					{
						alertTask = MainPage.DisplayAlert(title, message, accept, cancel);
						waitFor.Set();
					});

					// Blocks until the main thread has assigned alertTask, so the return below
					// never sees the initial null on this path.
					waitFor.WaitOne();
				}
			}

			return alertTask;
		}

		public static Task DisplayAlert(string title, string message, string cancel)
		{
			// Does not block the caller. MainPage is resolved on the main thread when the queued
			// lambda runs, not at call time.
			return AsyncHelpers.BeginInvokeOnMainThreadAsync(async () => await MainPage.DisplayAlert(title, message, cancel));
		}

		public static void OnBackButtonPressed()
		{
		}

		// Should be used instead of the view helpers this shold be called MakeCardView :P
		public static Frame MakeFramedArea(string title, View content, Color frameColor)
		{
			// Wraps the single view in an array and uses a white title over the frame colour.
			return MakeFramedArea(title, new View[] { content }, frameColor, Color.White);
		}

		/// <summary>
		/// Builds a card with a coloured heading bar above the given views. The frame outline
		/// matches the heading background, and zero padding lets the bar fill out to the frame
		/// edge. The content sequence is enumerated once; an empty sequence gives a card with just
		/// the heading, and a null sequence throws when the loop enumerates it.
		/// </summary>
		public static Frame MakeFramedArea(string title, IEnumerable<View> content, Color frameColor, Color titleColor, View headingSubContent = null)
		{
			// Top part of area with corners and background fill color
			var heading = new StackLayout {
				HorizontalOptions = LayoutOptions.Fill,
				VerticalOptions = LayoutOptions.Start,
				BackgroundColor = frameColor,
				Padding = 5,
				Orientation = StackOrientation.Horizontal,
				Children = {
					new Label {
						Text = title,
						TextColor = titleColor,
						FontSize = FontSizeItemTitle, FontAttributes=FontAttributes.Bold
					}
				}
			};
			// Sub content like link buttons
			if (headingSubContent != null)
			{
				// The heading stack is horizontal, so the optional sub content, such as a link
				// button, sits to the right of the title.
				heading.Children.Add(headingSubContent);
			}

			// Can't use frame as a general container like this, it only works with a container that has a single child.
			// Wheras cards have multiple children so wrap those children in a stack and add that to the frame.
			var headingAndContent = new StackLayout {
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Orientation = StackOrientation.Vertical,
				Padding = 0,
				Spacing = 0,
				Children = {
					heading
				}
			};
			// Views are stacked below the heading in enumeration order, with zero spacing so they
			// sit flush against it.
			foreach (var v in content)
			{
				headingAndContent.Children.Add(v);
			}

			// Make a frame to surround all of the content.
			var framedArea = new Frame {
				Padding = 0,
				OutlineColor = frameColor,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Content = headingAndContent
			};
			return framedArea;
		}

		public static View MakeAreaHeading(string title, double titleHeight = 40)
		{
			var layout = new RelativeLayout { VerticalOptions = LayoutOptions.Start };
			var label = new Label {
				Text = title, FontSize = FontSizeAreaHeading, FontAttributes = FontAttributes.Bold, TextColor = FontColor
			};
			// The divider helper places the label at x 5 and constrains it to titleHeight, which
			// is 40 by default, so the line is drawn just under that height.
			return MakeViewWithDivider(label, titleHeight);
		}

		public static View MakeAreaHeadingBinded(string binding, double titleHeight = 40)
		{
			var layout = new RelativeLayout { VerticalOptions = LayoutOptions.Start };
			var label = new Label { FontSize = FontSizeAreaHeading, FontAttributes = FontAttributes.Bold, TextColor = FontColor };
			// The path resolves against the BindingContext the returned view inherits from its
			// parent.
			label.SetBinding(Label.TextProperty, binding);

			return MakeViewWithDivider(label, titleHeight);
		}

		public static View MakeAreaSubHeading(string title)
		{
			var layout = new RelativeLayout { VerticalOptions = LayoutOptions.Start };
			var label = new Label {
				Text = title, FontSize = FontSizeItemTitle, FontAttributes = FontAttributes.Bold, TextColor = FontColor
			};
			// Unlike the area headings there is no divider; the label is offset 5 from the left at
			// the top of its own layout.
			layout.Children.Add(label, Constraint.Constant(5), Constraint.Constant(0));
			return layout;
		}

		/// <summary>
		/// Places the child at (5, 0), constrained to the given height when one is passed and
		/// otherwise at its own size, then draws a 3-high grey bar under it. The bar is at x =
		/// child.X - 3, y = child.Y + child.Height + 2, and its width is parent.Width - 3. With a
		/// height of 40, the child spans y 0 to 40 and the bar starts at (2, 42), ending 1 unit
		/// short of the parent's right edge.
		/// </summary>
		public static View MakeViewWithDivider(View childView, double? childViewHieght = null)
		{
			// Surround the title text with an area efor a line (weird way of making a line like this)
			var layout = new RelativeLayout { VerticalOptions = LayoutOptions.Start };
			var divider = new BoxView { Color = Color.Gray, HeightRequest = 3 };

			layout.Children.Add(childView, Constraint.Constant(5), Constraint.Constant(0), null, childViewHieght.HasValue ? Constraint.Constant(childViewHieght.Value) : null);
			layout.Children.Add(divider,
				xConstraint: Constraint.RelativeToView(childView, (parent, sibling) => sibling.X - 3),
				yConstraint: Constraint.RelativeToView(childView, (parent, sibling) => sibling.Y + sibling.Height + 2),
				widthConstraint: Constraint.RelativeToParent((parent) => parent.Width - 3));

			return layout;
		}

		public static Switch MakeSwitchBinded(string binding)
		{
			var mySwitch = new Switch {
				IsToggled = true, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.CenterAndExpand
			};
			// Starts toggled on; the binding replaces that value once a BindingContext supplies
			// one.
			mySwitch.SetBinding (Switch.IsToggledProperty, binding);
			return mySwitch;
		}

		/// <summary>
		/// Takes a full Binding so callers can attach a converter, as the sensor list items do for
		/// the type label.
		/// </summary>
		public static Label MakeLabelBinded(Binding binding)
		{
			var label = new Label {
				FontSize = FontSizeBody, FontAttributes = FontAttributes.None, TextColor = FontColor
			};
			label.SetBinding(Label.TextProperty, binding);
			return label;
		}

		/// <summary>
		/// Gives the same styling as the Binding overload but takes just a path with default
		/// binding settings.
		/// </summary>
		public static Label MakeLabelBinded(string binding)
		{
			var label = new Label {
				FontSize = FontSizeBody, FontAttributes = FontAttributes.None, TextColor = FontColor
			};
			label.SetBinding(Label.TextProperty, binding);
			return label;
		}

		public static Entry MakeEntryBinded(string binding, EventHandler<TextChangedEventArgs> textChanged = null)
		{
			var entry = new Entry {
				TextColor = FontColor
			};
			entry.BackgroundColor = Color.White;
			// OneWay, so typing never writes back to the source; edits reach the caller only
			// through textChanged. Adding a null handler leaves the event unchanged.
			entry.SetBinding(Entry.TextProperty, binding, BindingMode.OneWay);
			entry.TextChanged += textChanged;
			return entry;
		}

		public static View MakeLabelEntryBinded(string title, string binding, EventHandler<TextChangedEventArgs> textChanged = null, string placeHolder = null, Keyboard keyboard = null)
		{
			// Wraps the path in a OneWay Binding, so the entry only displays the source value.
			var binding2 = new Binding(binding, BindingMode.OneWay, null, null, null);
			return MakeLabelEntryBinded(title, binding2, textChanged, placeHolder, keyboard);
		}

		/// <summary>
		/// The binding mode is whatever the supplied Binding carries. The handler filter skips the
		/// first change, when the binding fills an empty entry and the old text is null, so
		/// textChanged sees only later edits. The placeholder is applied even when null, which
		/// leaves none.
		/// </summary>
		public static View MakeLabelEntryBinded(string title, Binding binding, EventHandler<TextChangedEventArgs> textChanged = null, string placeHolder = null, Keyboard keyboard = null)
		{
			var entry = new Entry {
				TextColor = FontColor
			};
			entry.BackgroundColor = Color.White;
			if (keyboard != null)
				entry.Keyboard = keyboard;
			entry.Placeholder = placeHolder;
			entry.SetBinding(Entry.TextProperty, binding);

			entry.TextChanged += (s, e) => {
				// First entry is null since the binding sets the initial value, we dont need to process that
				if (e.OldTextValue != null)
				{
					// A null textChanged is tolerated here, so the entry can be built without a
					// handler.
					textChanged?.Invoke(s, e);
				}
			};

			return new LabelledControlView(entry) { TitleText = title };
		}

		public static View MakeDivider()
		{
			// A standalone grey bar 3 high that stretches across whatever container holds it.
			var divider = new BoxView { Color = Color.Gray, HeightRequest = 3, HorizontalOptions = LayoutOptions.FillAndExpand };
			return divider;
		}

		public static View MakeValueItem(string title, string value, double valueWidth = 130)
		{
			// Shows fixed text rather than a binding, in the large bold value font, under the
			// given title.
			var valueView = new Label {
				Text = value, FontSize = FontSizeItemValue, FontAttributes = FontAttributes.Bold, TextColor = FontColor
			};

			var labelledView = new LabelledControlView(valueView) { TitleText = title };

			return labelledView;
		}

		public static View MakeValueItemBinded(string title, string binding, double valueWidth = 130, double valueHeight = 40)
		{
			// Uses the property's default binding mode, unlike the entry helpers, which force
			// OneWay.
			var binding2 = new Binding(binding, BindingMode.Default, null, null, null);
			return MakeValueItemBinded(title, binding2, valueWidth, valueHeight);
		}

		public static View MakeValueItemBinded(string title, Binding binding, double valueWidth = 130, double valueHeight = 40)
		{
			// The label's width comes from valueWidth, 130 by default, so long values wrap or clip
			// within it.
			var valueView = new Label {
				FontSize = FontSizeItemValue, FontAttributes = FontAttributes.Bold, TextColor = FontColor,
				WidthRequest = valueWidth,
			};
			valueView.SetBinding(Label.TextProperty, binding);

			var labelledView = new LabelledControlView(valueView) { TitleText = title };
			return labelledView;
		}

		/// <summary>
		/// Places the title at (0, 0) and the description 20 to the right of the title's X,
		/// directly under the title. A title of height h at x 0 puts the description at (20, h).
		/// </summary>
		public static View MakeSettingItem(string title, string description)
		{
			var layout = new RelativeLayout();
			var titleView = new Label {
				Text = title,
				FontSize = FontSizeItemTitle, FontAttributes = FontAttributes.Bold, TextColor = FontColor
			};
			var descriptionView = new Label {
				Text = description,
				FontSize = FontSizeBody, FontAttributes = FontAttributes.Bold, TextColor = FontColorItemDescription
			};

			layout.Children.Add(titleView, Constraint.Constant(0), Constraint.Constant(0));
			layout.Children.Add(descriptionView,
				Constraint.RelativeToView(titleView, (parent, sibling) => sibling.X + 20),
				Constraint.RelativeToView(titleView, (parent, sibling) => sibling.Y + sibling.Height));
			return layout;
		}

		public static View MakeSettingSwitchItem(string title, string description, string binding)
		{
			var _switch = new Switch();
			// The bound path supplies the switch state; title and description are plain text on
			// the LabelledControlView.
			_switch.SetBinding(Switch.IsToggledProperty, binding);

			return new LabelledControlView(_switch) { TitleText = title, DescriptionText = description };
		}

		public static View MakeSettingButtonGrayItem(string title, string description, string buttonText, EventHandler onclick)
		{
			// Grey background with black text; MakeButtonItem then sets the width and wires the
			// click handler.
			var button = new Button {
				Text = buttonText,
				Font = FontItemButton,
				TextColor = Color.Black,
				BackgroundColor = Color.Gray,
				BorderWidth = 0
			};

			return MakeButtonItem (title, description, button, onclick);
		}

		public static View MakeSettingButtonBlackItem(string title, string description, string buttonText, EventHandler onclick)
		{
			// Black background with white text, otherwise built like the grey variant.
			var button = new Button {
				Text = buttonText,
				Font = FontItemButton,
				TextColor = Color.White,
				BackgroundColor = Color.Black,
				BorderWidth = 0
			};

			return MakeButtonItem (title, description, button, onclick);
		}

		public static View MakeSettingButtonRedItem(string title, string description, string buttonText, EventHandler onclick)
		{
			// Uses ButtonColorRed, which aliases ColorRed, with white text.
			var button = new Button {
				Text = buttonText,
				Font = FontItemButton,
				TextColor = Color.White,
				BackgroundColor = ButtonColorRed,
				BorderWidth = 0
			};

			return MakeButtonItem (title, description, button, onclick);
		}


		public static View MakeButtonItem(string title, string description, string buttonText, EventHandler onclick)
		{
			// Keeps the platform's default button background, with black text in the bold button
			// font.
			var button = new Button {
				Text = buttonText,
				Font = FontItemButton,
				TextColor = Color.Black,
			};
			return MakeButtonItem (title, description, button, onclick);
		}

		/// <summary>
		/// Overwrites any WidthRequest the caller set with ButtonInlineMinWidth, which is 85 on
		/// phones and 100 otherwise. A null onclick leaves the Clicked event unchanged.
		/// </summary>
		public static View MakeButtonItem(string title, string description, Button button, EventHandler onclick)
		{
			var labelledControlView = new LabelledControlView(button);
			labelledControlView.TitleText = title;
			labelledControlView.DescriptionText = description;

			button.WidthRequest = ButtonInlineMinWidth;
			button.Clicked += onclick;

			return labelledControlView;
		}

		public static View MakeSettingButtonItemBindTitle(string binding, string description, Button button, EventHandler onclick)
		{
			// Converts the path to a Binding with the property's default mode and defers to the
			// Binding overload.
			var binding2 = new Binding(binding, BindingMode.Default, null, null, null);
			return MakeSettingButtonItemBindTitle(binding2, description, button, onclick);
		}

		public static View MakeSettingButtonItemBindTitle(Binding binding, string description, Button button, EventHandler onclick)
		{
			var labelledControlView = new LabelledControlView(button);
			// The title follows the binding source, while the description stays fixed text.
			labelledControlView.SetBinding(LabelledControlView.TitleTextProperty, binding);
			labelledControlView.DescriptionText = description;

			button.WidthRequest = ButtonInlineMinWidth;
			button.Clicked += onclick;

			return labelledControlView;
		}

		public static View MakeButtonItemRowBindDescription(string title, Binding descriptionbinding, Button button, EventHandler onclick)
		{
			var labelledControlView = new LabelledControlView(button) { TitleText = title };
			// Here the description follows the source and the title is fixed text; width and click
			// wiring match MakeButtonItem.
			labelledControlView.SetBinding(LabelledControlView.DescriptionTextProperty, descriptionbinding);
			button.WidthRequest = ButtonInlineMinWidth;
			button.Clicked += onclick;
			return labelledControlView;
		}


		/// <summary>
		/// Puts a bold title at (5, 0) and a bound description at x 20 directly below it, with
		/// width parent.Width - 40. A 320-wide row gives a 280-wide description, leaving 20 on each
		/// side.
		/// </summary>
		public static View MakeTextRowBindDescription(string title, Binding descriptionbinding)
		{
			var layout = new RelativeLayout();
			var titleLabel = new Label { Text = title, FontSize = FontSizeItemTitle, FontAttributes = FontAttributes.Bold, TextColor = FontColor };
			var descriptionLabel = new Label { FontSize = FontSizeItemDescription, FontAttributes = FontAttributes.None, TextColor = FontColorItemDescription };
			descriptionLabel.SetBinding(Label.TextProperty, descriptionbinding);

			layout.Children.Add(titleLabel, Constraint.Constant(5), Constraint.Constant(0));
			layout.Children.Add(descriptionLabel,
				Constraint.Constant(20),
				Constraint.RelativeToView(titleLabel, (parent, sibling) => sibling.Y + sibling.Height),
				Constraint.RelativeToParent(parent => parent.Width - 40)
			);
			return layout;
		}

		public static View MakeSettingPickerItem(string label, string description, IEnumerable<string> items, Binding itemTextBinding, EventHandler<SelectedItemChangedEventArgs> onclick = null, double? pickerWidth = null, EventHandler pickerBindingChanged = null)
		{
			var picker = new Picker();
			if (pickerWidth == null)
			{
				pickerWidth = ButtonInlineMinWidth;
			}
			// The binding targets SelectedIndex, so the source must hold an integer position into
			// items, not the item text.
			picker.SetBinding(Picker.SelectedIndexProperty, itemTextBinding);
			picker.WidthRequest = pickerWidth.Value;

			picker.SelectedIndexChanged += (s, e) => {
				var index = picker.SelectedIndex;
			};
			if( onclick != null ) {
				// Selection is reported when the picker loses focus, not on each change. The event
				// args carry the selected string, or null when SelectedIndex is -1, meaning
				// nothing is chosen.
				picker.Unfocused += (s, e) => {
					onclick(s, new SelectedItemChangedEventArgs(picker.SelectedIndex > -1 ? picker.Items[picker.SelectedIndex] : null));
				};
			}
			if( pickerBindingChanged != null) {
				// Lets the caller react when the picker's inherited BindingContext changes.
				picker.BindingContextChanged += pickerBindingChanged;
			}
			// Items are added in enumeration order, so an index from the binding source refers to
			// this order.
			foreach (var _item in items)
			{
				picker.Items.Add(_item);
			}

			return new LabelledControlView(picker) { TitleText = label, DescriptionText = description };
		}
		public static View MakeSettingBindablePickerItem(string label, string description, IEnumerable itemSource, Binding selectedItemBinding, EventHandler<Xamarin.Velsavel.Controls.SelectionChangingEventArgs> selectionChanging = null, double? pickerWidth = null)
		{
			var titleView = new Label();
			titleView.Text = label;
			titleView.FontSize = FontSizeItemTitle;
			titleView.FontAttributes = FontAttributes.Bold;
			titleView.TextColor = FontColor;

			var descriptionView = new Label();
			descriptionView.Text = description; 
			descriptionView.FontSize = FontSizeItemDescription;
			descriptionView.FontAttributes = FontAttributes.None;
			descriptionView.TextColor = FontColorItemDescription;

			// Unlike MakeSettingPickerItem, this picker binds the selected object itself, drawn
			// from itemSource, rather than an index.
			var picker = new BindablePicker();
			picker.BackgroundColor = Color.White;
			picker.ItemsSource = itemSource;
			if (pickerWidth == null)
			{
				pickerWidth = ButtonInlineMinWidth;
			}
			picker.WidthRequest = pickerWidth.Value;
			picker.SetBinding(BindablePicker.SelectedItemProperty, selectedItemBinding);

			if( selectionChanging != null) {
				// Subscribed only when supplied; SelectionChanging comes from the BindablePicker
				// control.
				picker.SelectionChanging += selectionChanging;
			}

			// Title and description reach the LabelledControlView as plain text, and the picker
			// sits beside them.
			return new LabelledControlView(picker) { TitleText = label, DescriptionText = description };
		}

		public static View MakeSettingLogPickerItem(string label, string description, IEnumerable<string> items, Binding itemTextBinding, EventHandler<SelectedItemChangedEventArgs> onclick)
		{
			// Built like MakeSettingPickerItem with a fixed ButtonInlineMinWidth width.
			var picker = new LogIntervalPicker() {
				BackgroundColor = Color.White
			};
			picker.WidthRequest = ButtonInlineMinWidth;

			picker.SetBinding(Picker.SelectedIndexProperty, itemTextBinding);
			picker.SelectedIndexChanged += (s, e) => {
				var index = picker.SelectedIndex;
			};
			// Subscribed unconditionally and invoked directly, so onclick must not be null for
			// this view.
			picker.Unfocused += (s, e) => {
				onclick(s, new SelectedItemChangedEventArgs(picker.SelectedIndex > -1 ? picker.Items[picker.SelectedIndex] : null));
			};
			foreach (var _item in items)
			{
				picker.Items.Add(_item);
			}
			return new LabelledControlView(picker) { TitleText = label, DescriptionText = description };
		}

		#region "Edit-Delete Items"
		/// <summary>
		/// Places a localized Edit button at (5, 0), the title 5 to the right of it, and a
		/// localized Delete button at parent.Width - 80. The optional bindingContext is set on the
		/// row so children can bind.
		/// </summary>
		public static View MakeSensorEditDeleteItem(string title, EventHandler editonclick, EventHandler deleteonclick, object bindingContext = null)
		{
			var layout = new RelativeLayout();
			layout.BindingContext = bindingContext;
			var titleView = new Label {
				Text = title,
				FontSize = FontSizeItemTitle, FontAttributes = FontAttributes.Bold, TextColor = FontColor
			};
			var editButton = new Button {
				Text = L10n.Localize("Label_Edit", null), TextColor = ButtonTextColor,
				FontSize = FontSizeItemDescription
			};
			var deleteButton = new Button {
				Text = L10n.Localize("Label_Delete", null), TextColor = ButtonTextColor,
				FontSize = FontSizeItemDescription
			};
			editButton.Clicked += editonclick;
			deleteButton.Clicked += deleteonclick;


			layout.Children.Add(editButton, Constraint.Constant(5), Constraint.Constant(0));
			layout.Children.Add(titleView,
				Constraint.RelativeToView(editButton, (parent, sibling) => sibling.X + sibling.Width + 5), Constraint.Constant(0));
			layout.Children.Add(deleteButton,
				Constraint.RelativeToView(editButton, (parent, sibling) => parent.Width - 80), Constraint.Constant(0));

			return layout;
		}

		/// <summary>
		/// Builds a row that switches between view and edit mode. Edit and Done share position (5,
		/// 0), and the title label and entry share the space after them, so one of each pair is
		/// visible at a time. The three click handlers are invoked directly and must be non-null.
		/// </summary>
		public static View MakeSensorEditDeleteItem(string title, string description, EventHandler editClick, EventHandler<EditItemDoneEventArgs> doneClick, EventHandler deleteClick, object bindingContext = null)
		{
			var layout = new RelativeLayout();
			layout.BindingContext = bindingContext;

			var titleLabel = new Label { FontSize = FontSizeItemTitle, FontAttributes = FontAttributes.Bold, TextColor = FontColor, HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.Start };
			var descriptionLabel = new Label { FontSize = FontSizeItemDescription, FontAttributes = FontAttributes.None, TextColor = FontColor, HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.End };
			var titleEntry = new Entry { TextColor = FontColor, HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.Center };
			titleLabel.Text = title;
			titleEntry.Text = title;
			descriptionLabel.Text = description;

			var editButton = new Button {
				Text = L10n.Localize ("Label_Edit", null), TextColor = ButtonTextColor, BackgroundColor = ButtonColorLightBlue, HeightRequest = AppHelpers.ButtonInlineHeight,
				FontSize = FontSizeItemDescription
			};
			var doneButton = new Button {
				Text = L10n.Localize ("Label_Done", null), TextColor = ButtonTextColor, BackgroundColor = ButtonColorBlue, HeightRequest = AppHelpers.ButtonInlineHeight, 
				FontSize = FontSizeItemDescription
			};
			var deleteButton = new Button {
				Text = L10n.Localize ("Label_Delete", null), TextColor = ButtonTextColor, BackgroundColor = ButtonColorRed, HeightRequest = AppHelpers.ButtonInlineHeight, 
				FontSize = FontSizeItemDescription
			};
			// Entering edit mode hides the label, description and Edit button and shows the entry
			// and Done button before calling editClick.
			editButton.Clicked += (s, e) => {
				editButton.IsVisible = false;
				titleLabel.IsVisible = false;
				descriptionLabel.IsVisible = false;
				doneButton.IsVisible = true;
				titleEntry.IsVisible = true;
				editClick (s, e);
			};
			// Leaving edit mode restores the read-only controls, then reports the label text as
			// Old and the entry text as New.
			doneButton.Clicked += (s, e) => {
				editButton.IsVisible = true;
				titleLabel.IsVisible = true;
				descriptionLabel.IsVisible = true;
				doneButton.IsVisible = false;
				titleEntry.IsVisible = false;

				var eventargs = new EditItemDoneEventArgs { Old = titleLabel.Text, New = titleEntry.Text };
				// Event for processing changes, eg to the binding source
				doneClick (s, eventargs);

				// So it persists while editing
				titleLabel.Text = eventargs.New;
			};
			deleteButton.Clicked += (s, e) => {
				deleteClick (s, e);
			};

			// The title width below subtracts deleteButton.WidthRequest, so these values and the
			// layout maths must change together.
			editButton.WidthRequest = 50;
			doneButton.WidthRequest = 50;
			deleteButton.WidthRequest = 70;

			// Starts in view mode; only the Edit button and the read-only labels are visible.
			titleEntry.IsVisible = false;
			doneButton.IsVisible = false;

			layout.Children.Add (editButton, Constraint.Constant (5), Constraint.Constant (0));
			layout.Children.Add (doneButton, Constraint.Constant (5), Constraint.Constant (0));
			// Title width is parent.Width - 70 - (edit.X + edit.Width + 5). With the Edit button
			// at x 5 and width 50, a 360-wide row gives 360 - 70 - 60 = 230.
			layout.Children.Add (titleLabel,
				Constraint.RelativeToView (editButton, (parent, sibling) => sibling.X + sibling.Width + 5), Constraint.Constant(0),
				Constraint.RelativeToView (editButton, (parent, sibling) => parent.Width - deleteButton.WidthRequest - (sibling.X + sibling.Width + 5)));
			layout.Children.Add (descriptionLabel,
				Constraint.RelativeToView (titleLabel, (parent, sibling) => sibling.X),
				Constraint.RelativeToView (titleLabel, (parent, sibling) => sibling.Y + sibling.Height),
				Constraint.RelativeToView (titleLabel, (parent, sibling) => sibling.Width));
			layout.Children.Add (titleEntry,
				Constraint.RelativeToView (editButton, (parent, sibling) => sibling.X + sibling.Width + 5), Constraint.Constant (0),
				Constraint.RelativeToView (editButton, (parent, sibling) => parent.Width - deleteButton.WidthRequest - (sibling.X + sibling.Width + 5)));
			// The Delete button sits flush against the right edge, taking the last 70 units of the
			// row.
			layout.Children.Add (deleteButton,
				Constraint.RelativeToView (editButton, (parent, sibling) => parent.Width - deleteButton.WidthRequest), Constraint.Constant (0));

			return layout;
		}

		public static View MakeSensorEditDeleteItem(object bindingContext, string titleBindingPath, EventHandler editClick, EventHandler doneClick, EventHandler deleteClick)
		{
			var layout = new RelativeLayout();

			// TwoWay binding shared by the title label and entry, using the path given by the
			// caller.
			var titleBinding = new Binding(titleBindingPath, BindingMode.TwoWay, null, null, null);

			var titleView = new Label() {
				FontSize = FontSizeItemTitle, FontAttributes = FontAttributes.Bold, TextColor = FontColor
			};

			var titleEntry = new Entry { TextColor = FontColor };

			titleView.SetBinding(Label.TextProperty, titleBinding);
			titleEntry.SetBinding(Label.TextProperty, titleBinding);


			var editButton = new Button {
				Text = L10n.Localize("Label_Edit", null)
			};
			var doneButton = new Button {
				Text = L10n.Localize("Label_Done", null)
			};
			var deleteButton = new Button {
				Text = L10n.Localize("Label_Delete", null)
			};
			// Here only the Edit and Done buttons swap visibility before the caller's handler
			// runs.
			editButton.Clicked += (s, e) => {
				editButton.IsVisible = false;
				doneButton.IsVisible = true;
				editClick(s, e);
			};
			doneButton.Clicked += (s, e) => {
				editButton.IsVisible = true;
				doneButton.IsVisible = false;
				doneClick(s, e);
			};
			deleteButton.Clicked += (s, e) => {
				deleteClick(s, e);
			};

			titleEntry.IsVisible = false;
			doneButton.IsVisible = false;

			layout.Children.Add(editButton, Constraint.Constant(5), Constraint.Constant(0));
			layout.Children.Add(doneButton, Constraint.Constant(5), Constraint.Constant(0));
			layout.Children.Add(titleView,
				Constraint.RelativeToView(editButton, (parent, sibling) => sibling.X + sibling.Width + 5), Constraint.Constant(0));
			layout.Children.Add(titleEntry,
				Constraint.RelativeToView(editButton, (parent, sibling) => sibling.X + sibling.Width + 5), Constraint.Constant(0));
			// As in the first overload, the Delete button is placed at parent.Width - 80.
			layout.Children.Add(deleteButton,
				Constraint.RelativeToView(editButton, (parent, sibling) => parent.Width - 80), Constraint.Constant(0));
			return layout;
		}
		#endregion

		#region "Connecting devices insead"

		/// <summary>
		/// Binds to Name, Status, IsConnectable and ConnectButtonTransparency on the row's
		/// BindingContext. The connect button starts at 0.3 opacity until the transparency binding
		/// supplies a value.
		/// </summary>
		[Obsolete]
		public static View MakeConnectDeviceItem(EventHandler onConnectClick, EventHandler onRemoveClick)
		{
			var layout = new RelativeLayout() {
				HeightRequest = 80, Padding = new Thickness(4, 10)
			};
			var boxview = new BoxView {
				Color = Color.Gray,
				HeightRequest = 1
			};

			var titleLabel = new Label {
				FontSize = FontSizeItemTitle, FontAttributes = FontAttributes.Bold, TextColor = FontColor
			};
			var descriptionLabel = new Label {
				FontSize = FontSizeItemDescription, FontAttributes = FontAttributes.None, TextColor = FontColorItemDescription
			};

			titleLabel.SetBinding(Label.TextProperty, new Binding("Name", BindingMode.Default));
			descriptionLabel.SetBinding(Label.TextProperty, new Binding("Status", BindingMode.Default));
			descriptionLabel.LineBreakMode = LineBreakMode.WordWrap;

			var connectButton = new Button {
				Text = L10n.Localize ("Label_Connect", null), BackgroundColor = Color.White,
				TextColor = Color.Black, BorderColor = Color.Black, BorderWidth = 1,
				Opacity = 0.3
			};
			var removeButton = new Button {
				Text = L10n.Localize ("Label_Remove", null), BackgroundColor = Color.White,
				TextColor = Color.Black, BorderColor = Color.Black, BorderWidth = 1,
			};

			connectButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsConnectable", BindingMode.Default));
			connectButton.SetBinding(VisualElement.OpacityProperty, new Binding("ConnectButtonTransparency", BindingMode.Default));
			connectButton.Clicked += onConnectClick;
			removeButton.Clicked += onRemoveClick;

			// A 1-high grey line across the top, inset 3 on each side, separates consecutive
			// device rows.
			layout.Children.Add(boxview,
				Constraint.Constant(3),
				Constraint.Constant(0),
				widthConstraint: Constraint.RelativeToParent (parent => parent.Width - 6)
				);
			layout.Children.Add(titleLabel, Constraint.Constant(5), Constraint.Constant(3));
			layout.Children.Add(connectButton,
				Constraint.Constant(5),
				Constraint.RelativeToView(titleLabel, (parent, sibling) => sibling.Y + sibling.Height),
				heightConstraint: Constraint.Constant(ButtonInlineHeight)
			);
			// The description starts 5 past the connect button and has width parent.Width -
			// (button width + 10), so it ends at the parent's right edge.
			layout.Children.Add(descriptionLabel,
				Constraint.RelativeToView(connectButton, (parent, sibling) => sibling.X + sibling.Width + 5),
				Constraint.RelativeToView(connectButton, (parent, sibling) => sibling.Y),
				Constraint.RelativeToView(connectButton, (parent, sibling) => parent.Width - (connectButton.Width + 10)),
				heightConstraint: Constraint.Constant(ButtonInlineHeight)
			);
			return layout;
		}

		/// <summary>
		/// Derives all three connect-button and status values from the single State property
		/// through converters: status text, button text, and whether the button is enabled.
		/// </summary>
		public static View MakeConnectableDeviceItem(EventHandler onConnectClick, EventHandler onRemoveClick)
		{
			var layout = new RelativeLayout() {
				HeightRequest = 80, Padding = new Thickness(4, 10)
			};
			var boxview = new BoxView {
				Color = Color.Gray,
				HeightRequest = 1
			};

			var titleLabel = new Label {
				FontSize = FontSizeItemTitle, FontAttributes = FontAttributes.Bold, TextColor = FontColor
			};
			var descriptionLabel = new Label {
				FontSize = FontSizeItemDescription, FontAttributes = FontAttributes.None, TextColor = FontColorItemDescription
			};

			titleLabel.SetBinding(Label.TextProperty, new Binding("Name", BindingMode.Default));
			descriptionLabel.SetBinding(Label.TextProperty, new Binding("State", BindingMode.Default, Velsavel.Products.AquaflexApp.Mobile.Views.Converters.ConnectableDeviceStateToStatusMessageConverter.Instance));
			descriptionLabel.LineBreakMode = LineBreakMode.WordWrap;

			var connectButton = new Button {
				TextColor = Color.Black, BackgroundColor = Color.White,
				BorderColor = Color.Black, BorderWidth = 1,
			};

			connectButton.SetBinding(Button.TextProperty, new Binding("State", BindingMode.Default, ConnectableItemStateButtonTextConverter.Instance));
			connectButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("State", BindingMode.Default, ConnectableItemStateIsAvailableConverter.Instance));
			connectButton.Clicked += onConnectClick;
			// The width is ButtonInlineMinWidth + 15, so 100 on phones and 115 elsewhere; the
			// button height below is ButtonInlineHeight + 10, which is 55.
			connectButton.WidthRequest = ButtonInlineMinWidth + 15;
			var removeButton = new Button {
				Text = L10n.Localize ("Label_Remove", null), BackgroundColor = Color.White,
				TextColor = Color.Black, BorderColor = Color.Black, BorderWidth = 1,
			};
			removeButton.Clicked += onRemoveClick;

			layout.Children.Add(boxview,
				Constraint.Constant(3),
				Constraint.Constant(0),
				widthConstraint: Constraint.RelativeToParent (parent => parent.Width - 6)
			);
			layout.Children.Add(titleLabel, Constraint.Constant(5), Constraint.Constant(3));
			layout.Children.Add(connectButton,
				Constraint.Constant(5),
				Constraint.RelativeToView(titleLabel, (parent, sibling) => sibling.Y + sibling.Height),
				heightConstraint: Constraint.Constant(ButtonInlineHeight + 10)
			);
			// On a 360-wide phone row the description starts at 5 + 100 + 5 = 110 with width 360 -
			// 110 = 250, filling the rest of the row.
			layout.Children.Add(descriptionLabel,
				Constraint.RelativeToView(connectButton, (parent, sibling) => sibling.X + sibling.Width + 5),
				Constraint.RelativeToView(connectButton, (parent, sibling) => sibling.Y),
				Constraint.RelativeToView(connectButton, (parent, sibling) => parent.Width - (connectButton.Width + 10)),
				heightConstraint: Constraint.Constant(ButtonInlineHeight)
			);
			return layout;
		}

		#endregion

		#region "Sensor data items"

		public static View MakeSensorProfileListItem(string buttonTitle, EventHandler buttonClicked, EventHandler<TextChangedEventArgs> nameChanged = null, EventHandler<TextChangedEventArgs> valueChanged = null)
		{
			// Binds name, type and serial to Name, DataTypeName and Uid; there is no colour path,
			// so no colour box is shown.
			return MakeBindedSensorListItem(buttonTitle, "Name", "Name", "DataTypeName", "Uid", null, buttonClicked, nameChanged, valueChanged);
		}

		public static View MakeSensorModelListItem(string buttonTitle, EventHandler buttonClicked, EventHandler<TextChangedEventArgs> nameChanged = null, EventHandler<TextChangedEventArgs> valueChanged = null)
		{
			// The type label gets the Profile object; SensorDataTypeNameConvertor handles that
			// case through ConvertSensorProfile.
			return MakeBindedSensorListItem(buttonTitle, "Name", "Name", "Profile", "Profile.Uid", null, buttonClicked, nameChanged, valueChanged);
		}

		public static View MakeSensorTraceListItem(string buttonTitle, EventHandler buttonClicked, EventHandler<TextChangedEventArgs> nameChanged = null, EventHandler<TextChangedEventArgs> valueChanged = null)
		{
			// The only wrapper that passes a colour path, so trace rows show the colour box bound
			// to ChartTrace.Colour.
			return MakeBindedSensorListItem(buttonTitle, "ChartTrace.Profile.Name", "ChartTrace.Profile.Name", "ChartTrace.DataTypeName", "ChartTrace.Profile.Uid", "ChartTrace.Colour", buttonClicked, nameChanged, valueChanged);
		}

		public static View MakeSensorTraceListItemForUnused(string buttonTitle, EventHandler buttonClicked, EventHandler<TextChangedEventArgs> nameChanged = null, EventHandler<TextChangedEventArgs> valueChanged = null)
		{
			// Uses the same trace paths as MakeSensorTraceListItem but no colour, so the name
			// starts at x 5.
			return MakeBindedSensorListItem(buttonTitle, "ChartTrace.Profile.Name", "ChartTrace.Profile.Name", "ChartTrace.DataTypeName", "ChartTrace.Profile.Uid", null, buttonClicked, nameChanged, valueChanged);
		}

		/// <summary>
		/// Builds a sensor row with an optional colour box, name and type/serial labels, and an
		/// Edit button on the right. A tap anywhere on the row toggles the name into an editable
		/// entry; the Edit button only raises buttonClicked. Leaving edit mode through Done, a
		/// second tap or losing focus reports a rename through nameChanged.
		/// </summary>
		public static View MakeBindedSensorListItem(string buttonTitle, string nameEntryBinding, string nameLabelBinding, string typeLabelBinding, string serialLabelBinding, string colorPathBinding, EventHandler buttonClicked, EventHandler<TextChangedEventArgs> nameChanged = null, EventHandler<TextChangedEventArgs> valueChanged = null)
		{
			var yMargin = 0;
			// The button width is ButtonInlineMinWidth + 10, which is 95 on phones and 110
			// elsewhere.
			var buttonWidth = ButtonInlineMinWidth + 10;

			var colorPickerWidth = ButtonInlineHeight;
			var colorPickerMargin = 5;

			// Name entry - can modify name
			var nameEntry = MakeEntryBinded(nameEntryBinding);
			// The entry binds OneWay, so a rename shows in the label only after the nameChanged
			// handler updates the source.
			nameEntry.IsVisible = false;

			var nameLabel = MakeLabelBinded(nameLabelBinding);
			nameLabel.FontSize = 14;
			nameLabel.FontAttributes = FontAttributes.Bold;

			// Routes the type value through SensorDataTypeNameConvertor to show a localized axis
			// label.
			var typeLabel = MakeLabelBinded(new Xamarin.Forms.Binding(typeLabelBinding, BindingMode.OneWay, SensorDataTypeNameConvertor.Instance));
			typeLabel.FontSize = 12;

			var serialLabel = MakeLabelBinded(serialLabelBinding);
			serialLabel.FontSize = 12;

			// Color box
			var fullColorPicker = new BindablePicker()
			{
				ItemsSource = Xamarin.Velsavel.ColorHexConverter.ColorNames,
				TextColor = Color.Transparent,
				BackgroundColor = Color.Transparent,
				Opacity = 1
			};
			// The picker inside is transparent, so the frame's bound background shows the colour
			// while a tap still opens the picker.
			var colorBox = new Frame { Content = fullColorPicker, CornerRadius = 2, OutlineColor = FontColor, HasShadow = true, Margin = new Thickness(2), Padding = new Thickness(2) };
			colorBox.Margin = new Thickness(2);

			// Button to edit
			var editButton = new Button {
				Text = buttonTitle, BackgroundColor = Color.White,
				TextColor = Color.Blue,
				Font = Font.SystemFontOfSize(FontSizeItemTitle, FontAttributes.Bold)
			};


			// Button to finish edit
			var doneButton = new Button {
				Text = L10n.Localize("Label_Done", null), BackgroundColor = ButtonColorBlue,
				TextColor = ButtonTextColor,
				Font = Font.SystemFontOfSize(FontSizeItemTitle, FontAttributes.Bold),
				IsVisible = false
			};

			TapGestureRecognizer nameTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };

			var itemlayout = new RelativeLayout() { HeightRequest = 50 };
			itemlayout.GestureRecognizers.Add(nameTap);
			itemlayout.Padding = new Thickness(0, 0);

			// Returns early when already editing, which keeps repeated taps from running it twice.
			EventHandler showedit = (s, e) => {
				if (nameEntry.IsVisible)
				{
					// Already visible show return
					return;
				}
				nameLabel.IsVisible = false;
				typeLabel.IsVisible = false;
				serialLabel.IsVisible = false;
				editButton.IsVisible = false;
				doneButton.IsVisible = true;
				nameEntry.IsVisible = true;
			};

			// Calling Unfocus can raise Unfocused, which re-enters hideedit; the visibility check
			// makes that nested or later call a no-op, so nameChanged is raised at most once per
			// edit.
			EventHandler hideedit = (s, e) => {
				if (nameEntry.IsFocused)
				{
					nameEntry.Unfocus();
				}
				if (!nameEntry.IsVisible)
				{
					//Already not visible return
					return;
				}

				nameEntry.IsVisible = false;
				doneButton.IsVisible = false;
				nameLabel.IsVisible = true;
				typeLabel.IsVisible = true;
				serialLabel.IsVisible = true;
				editButton.IsVisible = true;

				// A blank or whitespace-only entry is treated as cancel and gets the label text
				// back. Otherwise nameChanged fires only when the text differs, with the row
				// layout as sender and the old and new names.
				if (string.IsNullOrWhiteSpace(nameEntry.Text))
				{
					nameEntry.Text = nameLabel.Text;
				}
				else
				{
					if (nameChanged != null && nameEntry.Text != nameLabel.Text)
					{
						nameChanged(itemlayout, new TextChangedEventArgs(nameLabel.Text, nameEntry.Text));
					}
				}
			};

			// Toggles on each row tap, so a second tap ends editing the same way Done does.
			EventHandler editEvent = (s, e) => {
				if (nameEntry.IsVisible)
				{
					hideedit(s, e);
				}
				else
				{
					showedit(s, e);
				}
			};

			nameTap.Tapped += editEvent;
			editButton.Clicked += buttonClicked;
			doneButton.Clicked += (s, e) => {
				hideedit(s, e);
			};

			nameEntry.Unfocused += (sender, e) => {
				hideedit(sender, e);
			};

			// With no colour path, the width and margin become 0, so every x offset below
			// collapses to 5 and the colour box is never added.
			if (string.IsNullOrWhiteSpace(colorPathBinding))
			{
				colorPickerWidth = 0;
				colorPickerMargin = 0;
			}
			else
			{
				// The background binding is OneWay while the picker's SelectedItem binding is
				// TwoWay through the same converter, so picking a colour writes it back to the
				// source.
				colorBox.SetBinding(VisualElement.BackgroundColorProperty, new Binding(colorPathBinding, BindingMode.OneWay, Xamarin.Velsavel.ColorHexConverter.Instance, null, null));
				fullColorPicker.SetBinding(BindablePicker.SelectedItemProperty, new Binding(colorPathBinding, BindingMode.TwoWay, Xamarin.Velsavel.ColorHexConverter.Instance, null, null));
				itemlayout.Children.Add(colorBox, Constraint.Constant(5), Constraint.Constant(0 + yMargin + 2), Constraint.Constant(colorPickerWidth), Constraint.Constant(ButtonInlineHeight - 2));
			}
			// With a colour box on a 360-wide phone row, the name starts at 5 + 45 + 5 = 55 with
			// width 360 - 5 - 95 - 45 - 5 = 210. The entry is 5 narrower than that.
			itemlayout.Children.Add(nameLabel, Constraint.Constant(5 + colorPickerWidth + colorPickerMargin), Constraint.Constant(yMargin), Constraint.RelativeToParent((parent) => { return parent.Width - 5 - buttonWidth - colorPickerWidth - colorPickerMargin; }));
			itemlayout.Children.Add(nameEntry, Constraint.Constant(5 + colorPickerWidth + colorPickerMargin), Constraint.Constant(yMargin), Constraint.RelativeToParent((parent) => { return parent.Width - 10 - buttonWidth - colorPickerWidth - colorPickerMargin; }));
			itemlayout.Children.Add(typeLabel, Constraint.Constant(5 + colorPickerWidth + colorPickerMargin), Constraint.RelativeToView(nameLabel, (parent, sibling) => sibling.Y + sibling.Height), Constraint.RelativeToView(nameLabel, (parent, sibling) => 80));
			// The serial label starts 85 after the type label's x, since the type label is fixed
			// at 80 wide.
			itemlayout.Children.Add(serialLabel, Constraint.Constant(5 + colorPickerWidth + colorPickerMargin + 85), Constraint.RelativeToView(nameLabel, (parent, sibling) => sibling.Y + sibling.Height), Constraint.RelativeToView(nameLabel, (parent, sibling) => 80));
			itemlayout.Children.Add(editButton, Constraint.RelativeToParent((parent) => { return parent.Width - 5 - buttonWidth; }), Constraint.Constant(yMargin), Constraint.Constant(buttonWidth), Constraint.Constant(ButtonInlineHeight));
			// Done sits where Edit does, 1 unit lower; only one of them is visible at a time.
			itemlayout.Children.Add(doneButton, Constraint.RelativeToParent((parent) => { return parent.Width - 5 - buttonWidth; }), Constraint.Constant(yMargin + 1), Constraint.Constant(buttonWidth), Constraint.Constant(ButtonInlineHeight));


			return itemlayout;
		}

		/// <summary>
		/// Builds an upload row with a bound switch on the right and the name, type, serial and a
		/// date label stacked on the left. The date picker itself stays hidden; tapping the row
		/// opens it only while the switch is both on and enabled.
		/// </summary>
		public static View MakeBindedSensorUploaderListItem(string nameLabelBinding, string typeLabelBinding, string serialLabelBinding, string dateTimeBinding, string switchBinding, string touchBinding)
		{
			var buttonWidth = ButtonInlineMinWidth + 10;
			var yMargin = 0;

			//SwitchCell
			var mySwitch = new Switch {
				IsToggled = true, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center
			};
			mySwitch.SetBinding(Switch.IsToggledProperty, switchBinding);
			// The second path drives IsEnabled, so the source can lock the switch in its current
			// state.
			mySwitch.SetBinding(VisualElement.IsEnabledProperty, touchBinding);

			//DatePicker
			var myDatePicker = new DatePicker {
				MinimumDate = new DateTime(2010, 1, 1), Date = new DateTime(2015, 1, 1), Margin = new Thickness(0, 0),
				IsVisible = false
			};
			// Converts between the source value and the local date shown by the picker through
			// DateUtcToLocalConverter.
			myDatePicker.SetBinding(DatePicker.DateProperty, dateTimeBinding, BindingMode.Default, Xamarin.Velsavel.DateUtcToLocalConverter.Instance);

			//SensorName
			var nameLabel = MakeLabelBinded(nameLabelBinding);
			nameLabel.FontSize = 14;
			nameLabel.FontAttributes = FontAttributes.Bold;

			var typeLabel = MakeLabelBinded(new Xamarin.Forms.Binding(typeLabelBinding, BindingMode.OneWay, SensorDataTypeNameConvertor.Instance));
			typeLabel.FontSize = 12;

			var serialLabel = MakeLabelBinded(serialLabelBinding);
			serialLabel.FontSize = 12;

			//Date label
			var dateLabel = new Label { FontAttributes = FontAttributes.None, TextColor = FontColor, FontSize = 12 };
			TapGestureRecognizer dateTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
			// Set from the picker's initial Date here; the PropertyChanged handler below refreshes
			// it.
			dateLabel.Text = "From " + myDatePicker.Date.ToString("yyyy-MM-dd");

			//SensorUploadItemLayout
			var itemLayout = new RelativeLayout() { HeightRequest = 60, Padding = new Thickness(0, 0) };
			itemLayout.GestureRecognizers.Add(dateTap);

			EventHandler dateEvent = (s, e) => {
				if (mySwitch.IsToggled && mySwitch.IsEnabled)
				{
					// Focusing the hidden picker brings up its selection dialog without showing
					// the control itself.
					myDatePicker.Focus();
				}
			};
			dateTap.Tapped += dateEvent;

			// Runs on any picker property change, not only Date, so a date supplied by the binding
			// also updates the label text.
			PropertyChangedEventHandler datePicked = (s, e) => {
				//set date label to selected date
				dateLabel.Text = "From " + myDatePicker.Date.ToString("yyyy-MM-dd");
			};
			myDatePicker.PropertyChanged += datePicked;

			itemLayout.Children.Add(nameLabel, Constraint.Constant(5), Constraint.Constant(yMargin), Constraint.RelativeToParent((parent) => { return parent.Width - 5 - buttonWidth; }));
			itemLayout.Children.Add(typeLabel, Constraint.Constant(5), Constraint.RelativeToView(nameLabel, (parent, sibling) => sibling.Y + sibling.Height), Constraint.RelativeToView(nameLabel, (parent, sibling) => 80));
			itemLayout.Children.Add(serialLabel, Constraint.Constant(90), Constraint.RelativeToView(nameLabel, (parent, sibling) => sibling.Y + sibling.Height), Constraint.RelativeToView(nameLabel, (parent, sibling) => 80));
			itemLayout.Children.Add(mySwitch, Constraint.RelativeToParent((parent) => { return parent.Width - 5 - buttonWidth; }), Constraint.Constant(yMargin), Constraint.Constant(buttonWidth), Constraint.Constant(ButtonInlineHeight));
			// The date label sits under the type label, and the hidden picker under the date
			// label, both as wide as the name.
			itemLayout.Children.Add(dateLabel, Constraint.Constant(5), Constraint.RelativeToView(typeLabel, (parent, sibling) => sibling.Y + sibling.Height), Constraint.RelativeToParent(parent => parent.Width - 5 - buttonWidth));
			itemLayout.Children.Add(myDatePicker, Constraint.Constant(5), Constraint.RelativeToView(dateLabel, (parent, sibling) => sibling.Y + sibling.Height), Constraint.RelativeToParent(parent => parent.Width - 5 - buttonWidth));

			return itemLayout;
		}

		public static View MakeBindedChartUploaderListItem(string nameLabelBinding, string switchBinding, string touchBinding)
		{
			var buttonWidth = ButtonInlineMinWidth + 10;

			//SwitchCell
			var mySwitch = new Switch {
				IsToggled = true, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center
			};
			mySwitch.SetBinding(Switch.IsToggledProperty, switchBinding);
			mySwitch.SetBinding(VisualElement.IsEnabledProperty, touchBinding);

			//ChartName
			var nameLabel = MakeLabelBinded(nameLabelBinding);
			nameLabel.FontSize = 14;
			nameLabel.FontAttributes = FontAttributes.Bold;
			nameLabel.HorizontalOptions = LayoutOptions.StartAndExpand;
			nameLabel.VerticalOptions = LayoutOptions.Center;

			var descriptionLayout = new RelativeLayout() { Padding = new Thickness(0, 0) };
			// The name and switch both sit at y 5; the name's width stops where the switch begins,
			// at parent.Width - 5 - buttonWidth.
			descriptionLayout.Children.Add(nameLabel, Constraint.Constant(5), Constraint.Constant(5), Constraint.RelativeToParent((parent) => { return parent.Width - 5 - buttonWidth; }));
			descriptionLayout.Children.Add(mySwitch, Constraint.RelativeToParent((parent) => { return parent.Width - 5 - buttonWidth; }), Constraint.Constant(5), Constraint.Constant(buttonWidth));

			return descriptionLayout;
		}

		#endregion

		#region "Chart Trace Views"

		/// <summary>
		/// A double tap on the row or on the entry toggles name editing, and the edit button is
		/// disabled while editing. The value entry forwards every text change to valueChanged,
		/// including the one made when the binding first fills it, because MakeEntryBinded applies
		/// no filter.
		/// </summary>
		public static View MakeStaticTraceListItem(string buttonTitle, EventHandler buttonClicked, EventHandler<TextChangedEventArgs> nameChanged = null, EventHandler<TextChangedEventArgs> valueChanged = null)
		{
			var buttonWidth = ButtonInlineMinWidth + 10;

			var nameEntry = MakeEntryBinded("ChartTrace.Name");
			nameEntry.IsVisible = false;

			var nameLabel = MakeLabelBinded("ChartTrace.Name");
			nameLabel.FontSize = 14;
			nameLabel.FontAttributes = FontAttributes.Bold;

			var valueView = MakeEntryBinded("ChartTrace.YValue", valueChanged);
			valueView.Keyboard = Keyboard.Numeric;
			valueView.WidthRequest = 50;

			var editButton = new Button {
				Text = buttonTitle, BackgroundColor = Color.White,
				TextColor = Color.Blue,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Center,
				Font = Font.SystemFontOfSize(FontSizeItemTitle, FontAttributes.Bold)
			};
			editButton.Clicked += buttonClicked;

			TapGestureRecognizer nameTap = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
			TapGestureRecognizer labelTap = new TapGestureRecognizer { NumberOfTapsRequired = 2 };

			var itemlayout = new RelativeLayout() { HeightRequest = 50 };
			itemlayout.GestureRecognizers.Add(nameTap);
			nameEntry.GestureRecognizers.Add(labelTap);

			EventHandler showedit = (s, e) => {
				nameEntry.IsVisible = true;
				nameLabel.IsVisible = false;
				editButton.IsEnabled = false;
			};

			// As in the sensor rows, blank input restores the label text, and a differing name
			// raises nameChanged with the row as sender.
			EventHandler hideedit = (s, e) => {
				nameEntry.IsVisible = false;
				nameLabel.IsVisible = true;
				editButton.IsEnabled = true;

				if (string.IsNullOrWhiteSpace(nameEntry.Text))
				{
					nameEntry.Text = nameLabel.Text;
				}
				else
				{
					if (nameChanged != null && nameEntry.Text != nameLabel.Text)
					{
						nameChanged(itemlayout, new TextChangedEventArgs(nameLabel.Text, nameEntry.Text));
						// Sets the label text right away so the new name shows without waiting for
						// the source to change.
						nameLabel.Text = nameEntry.Text;
					}
				}
			};

			EventHandler editEvent = (s, e) => {
				if (nameEntry.IsVisible)
				{
					hideedit(s, e);
				}
				else
				{
					showedit(s, e);
				}
			};

			nameTap.Tapped += editEvent;
			labelTap.Tapped += editEvent;

			nameEntry.Unfocused += (sender, e) => {
				hideedit(sender, e);
			};


			itemlayout.Padding = new Thickness(0, 0);
			// Name width is parent.Width - 5 - 50 - 5 - buttonWidth; on a 360-wide phone row that
			// is 360 - 5 - 50 - 5 - 95 = 205, and the value entry is placed 5 after the name.
			itemlayout.Children.Add(nameLabel, Constraint.Constant(5), Constraint.Constant(15), Constraint.RelativeToParent((parent) => { return parent.Width - 5 - valueView.WidthRequest - 5 - buttonWidth; }));
			itemlayout.Children.Add(nameEntry, Constraint.Constant(5), Constraint.Constant(5), Constraint.RelativeToParent((parent) => { return parent.Width - 5 - valueView.WidthRequest - 5 - buttonWidth; }));
			itemlayout.Children.Add(editButton, Constraint.RelativeToParent((parent) => { return parent.Width - 5 - buttonWidth; }), Constraint.Constant(5), Constraint.Constant(buttonWidth), Constraint.Constant(ButtonInlineHeight));

			itemlayout.Children.Add(valueView, Constraint.RelativeToView(nameLabel, (parent, sibling) => sibling.X + sibling.Width + 5), Constraint.Constant(5));

			return itemlayout;
		}

		/// <summary>
		/// Paths here resolve directly against the row's BindingContext ("Name", "YValue"), not
		/// through ChartTrace.
		/// </summary>
		public static View MakeStaticTraceListEntry(string buttonTitle, EventHandler buttonClicked, EventHandler<TextChangedEventArgs> nameChanged = null, EventHandler<TextChangedEventArgs> valueChanged = null)
		{
			int subLabelWidth = 60;
			var buttonWidth = ButtonInlineMinWidth + 10;

			var nameLabel = MakeLabelBinded("Name");
			nameLabel.HorizontalOptions = LayoutOptions.StartAndExpand;
			nameLabel.VerticalOptions = LayoutOptions.Center;

			//Should look like  | name {View | Edit} | value <entry box> |
			var valueView = MakeEntryBinded("YValue", valueChanged);
			valueView.HorizontalOptions = LayoutOptions.Start;
			valueView.VerticalOptions = LayoutOptions.Center;
			valueView.WidthRequest = 50;

			var editButton = new Button {
				Text = buttonTitle, BackgroundColor = Color.White,
				TextColor = Color.Blue,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Center,
				Font = Font.SystemFontOfSize(FontSizeItemTitle, FontAttributes.Bold)
			};
			editButton.Clicked += buttonClicked;

			var itemlayout = new RelativeLayout() { HeightRequest = 60, Padding = new Thickness(0, 0) };
			itemlayout.Children.Add(nameLabel, Constraint.Constant(5), Constraint.Constant(15), null);
			itemlayout.Children.Add(editButton, Constraint.RelativeToParent((parent) => { return parent.Width - 5 - buttonWidth; }), Constraint.Constant(5), Constraint.Constant(buttonWidth), Constraint.Constant(ButtonInlineHeight));
			// The value entry is 60 wide and ends where the edit button starts: on a 360-wide
			// phone row it sits at 360 - 5 - 95 - 60 = 200, with the button at 260.
			itemlayout.Children.Add(valueView, Constraint.RelativeToParent((parent) => { return parent.Width - 5 - buttonWidth - subLabelWidth; }), Constraint.Constant(10), Constraint.Constant(subLabelWidth));

			return itemlayout;


		}

		#endregion

		#region "Value Converters"
		/// <summary>
		/// Converts a data type name or a SensorProfile into a localized axis label. null and
		/// unsupported value types give null. Because ConvertBack throws, it only suits OneWay
		/// bindings, which is how the list items above use it.
		/// </summary>
		public class SensorDataTypeNameConvertor : IValueConverter
		{
			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				if (value == null)
				{
					return null;
				}

				if (value is string)
				{
					return ConvertString(value, targetType, parameter, culture);
				}
				else if (value is Velsavel.Data.Types.SensorProfile)
				{
					return ConvertSensorProfile(value, targetType, parameter, culture);
				}
				else
					return null;
			}

			object ConvertString(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				string typeName = (string)value;
				// Matching is exact and case-sensitive. An unknown string is returned unchanged,
				// unlike an unknown profile type, which gives null.
				switch (typeName)
				{
					case "Analog":
						return L10n.Localize("Label_AxisAnalog");
					case "Depth":
						return L10n.Localize("Label_AxisDepth");
					case "Moisture":
						return L10n.Localize("Label_AxisMoisture");
					case "State":
						return L10n.Localize("Label_AxisState");
					case "Temperature":
						return L10n.Localize("Label_AxisTemperature");
					case "Voltage":
						return L10n.Localize("Label_AxisVoltage");
					case "Volume":
						return L10n.Localize("Label_AxisVolume");
					case "TimeActive":
						return L10n.Localize("Label_AxisTimeActive");
					case "Raingauge":
						return L10n.Localize("Label_AxisRaingauge");
					default:
						return value;
				}
			}

			object ConvertSensorProfile(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				Velsavel.Data.Types.SensorProfile profile = (Velsavel.Data.Types.SensorProfile)value;
				if (profile == null)
				{
					return null;
				}

				// Switches on the full type name stored in DataType. AquaflexData and AnalogData
				// both map to the moisture label.
				switch (profile.DataType)
				{
					case "Velsavel.Data.Types.AquaflexData":
						return L10n.Localize("Label_AxisMoisture");
					case "Velsavel.Data.Types.AnalogData":
						return L10n.Localize("Label_AxisMoisture");
					case "Velsavel.Data.Types.DigitalStateData":
						return L10n.Localize("Label_AxisState");
					case "Velsavel.Data.Types.DigitalActiveTimeData":
						return L10n.Localize("Label_AxisTimeActive");
					case "Velsavel.Data.Types.TemperatureData":
						return L10n.Localize("Label_AxisTemperature");
					case "Velsavel.Data.Types.VoltageData":
						return L10n.Localize("Label_AxisVoltage");
					case "Velsavel.Data.Types.VolumeData":
						return L10n.Localize("Label_AxisVolume");
					case "Velsavel.Data.Types.DepthData":
						// StartsWith without a comparison type is culture-sensitive and
						// case-sensitive, so only tags beginning with lowercase "raingauge" get
						// the rain gauge label; any other depth profile gets the depth label.
						if (profile.DataTypeTag != null && profile.DataTypeTag.StartsWith("raingauge"))
						{
							return L10n.Localize("Label_AxisRaingauge");
						}
						return L10n.Localize("Label_AxisDepth");
					default:
						return null;
				}
			}

			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// The shared instance that the sensor and uploader list items pass to their bindings.
			/// </summary>
			public static SensorDataTypeNameConvertor Instance = new SensorDataTypeNameConvertor();
		}
		#endregion
	}
}
