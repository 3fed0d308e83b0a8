/*
 * A tappable composite control that lays out an image and a text label inside a RelativeLayout and
 * raises Clicked when any part of it is tapped. The Text, FontSize, TextColor, Source and image
 * size properties pass straight through to the inner Label and Image, which the constructor
 * creates. The constraint lambdas read Orientation and ImagePadding each time layout runs. Setting
 * either one therefore only stores the value, and the new arrangement appears at the next layout
 * pass.
 */
using System;
using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
	public class ImageButton: RelativeLayout
	{
		/// <summary>
		/// Raised by OnTapped, and only while isActive is true; a handler given to the constructor
		/// is subscribed here.
		/// </summary>
		public event EventHandler Clicked;

		Image iconImage;
		Label contentLabel;
		Size iconSize;
		TapGestureRecognizer iconTapRecognizer;
		/// <summary>
		/// Backing value for Orientation; it is read only inside the constraint lambdas, not when
		/// it is set.
		/// </summary>
		ImageButtonOrientation orientation;

		/// <summary>
		/// Gap between image and label for the ImageToLeft and ImageOnTop arrangements, and the
		/// inset from the right edge for ImageToRight; the constructor sets it to 2.
		/// </summary>
		public double ImagePadding {
			get;
			set;
		}

		public string Text
		{
			get { return contentLabel.Text; }
			set { contentLabel.Text = value; }
		}

		public double FontSize
		{
			get { return contentLabel.FontSize; }
			set { contentLabel.FontSize = value; }
		}

		public Color TextColor {
			get {
				return contentLabel.TextColor;
			}
			set {
				contentLabel.TextColor = value;
			}
		}

		public ImageSource Source {
			get {
				return iconImage.Source;
			}
			set {
				iconImage.Source = value;
			}
		}

		public ImageButtonOrientation Orientation {
			get {
				return orientation;
			}
			set {
				orientation = value;
			}
		}

		public double ImageHeightRequest {
			get {
				return iconImage.HeightRequest;
			}
			set {
				iconImage.HeightRequest = value;
			}
		}

		public double ImageWidthRequest {
			get {
				return iconImage.WidthRequest;
			}
			set {
				iconImage.WidthRequest = value;
			}
		}

		/// <summary>
		/// Hides the base member but reads and writes the same base value, so a caller using a View
		/// reference sees identical behaviour.
		/// </summary>
		public new double HeightRequest {
			get {
				return base.HeightRequest;
			}
			set {
				base.HeightRequest = value;
			}
		}

		public new double WidthRequest {
			get {
				return base.WidthRequest;
			}
			set {
				base.WidthRequest = value;
			}
		}

		/// <summary>
		/// Gates Clicked in OnTapped; it starts true.
		/// </summary>
		bool isActive = true;

		/// <summary>
		/// Starts with empty text, no image and no click handler.
		/// </summary>
		public ImageButton () : this("", null, null)
		{
		}

		public ImageButton(string content, ImageSource iconsource, EventHandler clicked)
		{

			// The recognizer is attached to the layout itself rather than to the image, so taps on
			// the image, the label or the padding all reach OnTapped.
			iconTapRecognizer = new TapGestureRecognizer ();
			iconTapRecognizer.Tapped += OnTapped;

			GestureRecognizers.Add (iconTapRecognizer);


			iconImage = new Image {
				Source = iconsource,
				BackgroundColor = Color.Transparent
			};

			contentLabel = new Label {
				Text = content,
				BackgroundColor = Color.Transparent
			};

			ImagePadding = 2;
			Padding = new Thickness (5, 2);

			BackgroundColor = Color.Transparent;

			// Image X: 0 for ImageToLeft, the right edge minus ImagePadding for ImageToRight, and
			// centred otherwise. For example, with a parent width of 100, an image width of 30 and
			// padding 2, ImageToRight gives 68 and centred gives 35. The width and height
			// constraints are null, so the image keeps its own size request.
			Children.Add (iconImage, 
				Constraint.RelativeToParent ((parent) => {
					if (Orientation == ImageButtonOrientation.ImageToLeft) {
						return 0;
					} else if (Orientation == ImageButtonOrientation.ImageToRight) {
						return ((parent.Width - iconImage.Width) - ImagePadding);
					} else {
						return (parent.Width - iconImage.Width) / 2;
					}
				}),
				Constraint.RelativeToParent ((parent) => {
					// Image Y: top for ImageOnTop, bottom for ImageOnBottom, otherwise centred;
					// with a height of 50 and an image of 30, centred gives 10.
					if (Orientation == ImageButtonOrientation.ImageOnTop) {
						return 0;
		 			} else if (Orientation == ImageButtonOrientation.ImageOnBottom) {
						return parent.Height - iconImage.Height;
					} else {
						return (parent.Height - iconImage.Height) / 2;
					}
				}), 
				null, null);

			// The label constraints are relative to iconImage, so they see the image's laid-out
			// size. X sits just past the image only for ImageToLeft; in every other orientation
			// the label starts at 0.
			Children.Add (contentLabel, 
				Constraint.RelativeToView (iconImage, (parent, sibling) => {
					return (Orientation == ImageButtonOrientation.ImageToLeft) ? (sibling.Width + ImagePadding) : 0;
				}), 
				Constraint.RelativeToView (iconImage, (parent, sibling) => {
					// For the side orientations the label is centred vertically, and a negative
					// label height (not yet measured) yields 0 instead.
					if (Orientation == ImageButtonOrientation.ImageOnTop)
						return sibling.Height + ImagePadding;
					else if (Orientation == ImageButtonOrientation.ImageOnBottom)
						return 0;
					else
						return (contentLabel.Height < 0) ? 0 : (parent.Height - contentLabel.Height) / 2;
				}),
				Constraint.RelativeToView (iconImage, (parent, sibling) => {
					// For the side orientations the label width leaves room for the image, for
					// example 100 - 30 - 2 = 68; for top and bottom it spans the full width. The
					// height constraint is null.
					return (Orientation == ImageButtonOrientation.ImageToLeft || Orientation == ImageButtonOrientation.ImageToRight) ? (parent.Width - sibling.Width - ImagePadding) : parent.Width;
				}),
				null);

			if (clicked != null) {
				this.Clicked += clicked;
			}
		}

		protected override void LayoutChildren(double x, double y, double width, double height)
		{
			base.LayoutChildren(x, y, width, height);
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);
		}

		/// <summary>
		/// Sends this control as the sender and passes the tap's EventArgs through unchanged.
		/// </summary>
		void OnTapped(object sender, EventArgs e)
		{
			if(isActive && Clicked != null)
			   Clicked(this, e);
		}


		void SetSize (Size size)
		{

			iconSize = size;

			HeightRequest = size.Height;
			WidthRequest = size.Width;

			int imageHeight = (int) (size.Height - (Device.Idiom == TargetIdiom.Phone ? 5 : 10));
			int imageWidth = (int)(size.Width - (Device.Idiom == TargetIdiom.Phone ? 5 : 10));

			iconImage.HeightRequest = imageHeight > -1 ? imageHeight : -1;
			iconImage.WidthRequest = imageWidth > -1 ? imageWidth : -1;
		}

		Rectangle GetIconBounds()
		{
			return Bounds;
		}
	}
}
