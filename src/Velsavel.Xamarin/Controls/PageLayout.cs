/*
 * A layout that holds several child views but shows only one at a time, giving each child the full
 * layout rectangle. It owns a PageMenuLayout (title plus menu items) and an icon source. These are
 * exposed for a host to place, not added as children. Application lifecycle calls map to protected
 * virtual hooks for subclasses. A top-level page supplied through OnPageSet is handed on to views
 * added later by ShowView.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
	public class PageLayout: Layout<View>, IPageLayout, IVelsavelView
	{
		ImageSource pageIconSource;
		PageMenuLayout pageMenu;

		/// <summary>
		/// Set by OnPageSet; views added to Children before that call receive null.
		/// </summary>
		Page topLevelPage;
		View _content;

		/// <summary>
		/// ActiveView and Content both return the view most recently passed to ShowView, and are
		/// null until then.
		/// </summary>
		public View ActiveView {
			get {
				return _content;
			}
		}

		public View Content {
			get {
				return _content;
			}
			private set {
				_content = value;
			}
		}

		public ImageSource PageIconSource {
			get {
				return pageIconSource;
			}
			private set {
				pageIconSource = value;
			}
		}

		public PageMenuLayout PageMenu {
			get {
				return pageMenu;
			}
			private set {
				pageMenu = value;
			}
		}

		public string Title {
			get {
				return pageMenu.Title;
			}
			private set {
				pageMenu.Title = value;
			}
		}

		/// <summary>
		/// pageMenu is created here but never added to this layout's Children.
		/// </summary>
		public PageLayout (string title, ImageSource iconSource)
		{
			HorizontalOptions = LayoutOptions.Fill;
			VerticalOptions = LayoutOptions.Fill;

			BackgroundColor = Color.White;

			pageMenu = new PageMenuLayout (title);
			pageIconSource = iconSource;

		}

		/// <summary>
		/// Protected, so only subclasses add menu items; the call is forwarded to pageMenu.
		/// </summary>
		protected PageMenuLayoutItem AddMenuItem (string title, ImageSource imageSource, bool isActive, Action<PageMenuLayoutItem> tapped) {
			
			return pageMenu.AddMenuItem (title, imageSource, isActive, tapped);
		}

		public void ApplicationInitComplete () {
			OnApplicationInitComplete ();
		}

		public void ApplicationSuspended () {
			OnApplicationSuspended ();
		}

		public void ApplicationResumed () {
			OnApplicationResumed ();
		}

		protected virtual void OnApplicationInitComplete () {}
		protected virtual void OnApplicationSuspended () {}
		protected virtual void OnApplicationResumed () {}

		/// <summary>
		/// The subclass hook runs before invalidation so that its changes are picked up by the next
		/// layout pass.
		/// </summary>
		public void UpdateLayout () {

			OnUpdateLayout ();
			InvalidateLayout ();
		}

		public virtual void UpdateLayoutComplete (Size size) {
		}


		/// <summary>
		/// A null view is ignored. Passing the current view skips the swap but still refreshes the
		/// menu and the layout.
		/// </summary>
		public void ShowView (View view)
		{
			if (view == null)
				return;

			if (view != Content) {
				
				// A view is added only once, so OnPageSet reaches each IVelsavelView only on its
				// first showing.
				if (!Children.Contains (view)) {
					Children.Add (view);

					if (view is IVelsavelView) {
						(view as IVelsavelView).OnPageSet (topLevelPage);
					}
				}


				// Exactly one child stays visible; OnViewShown runs after Content already points
				// at the new view.
				foreach (View v in Children) {
					if (v == view) {
						v.IsVisible = true;
					} else {
						v.IsVisible = false;
					}
				}

				Content = view;

				OnViewShown (view);

			}

			pageMenu.UpdateLayout ();
			InvalidateLayout ();


		}

		public virtual void OnViewShown (View view) {}

		public virtual void OnShow () {

		}

		public virtual void OnHide () {

		}

		public virtual void OnIconTapped () {

		}

		public virtual void OnIconTappedWhenActive () {
		}

		public virtual void OnBackButtonPressed () {
			
		}

		public virtual void OnUpdateLayout () {
			
		}

		public virtual void OnScreenRotate(ViewOrientation newState) {
			
		}

		public void OnPageSet (Page page) {
			topLevelPage = page;
		}

		protected override SizeRequest OnMeasure (double widthConstraint, double heightConstraint) {
			return base.OnMeasure (widthConstraint, heightConstraint);
		}

		/// <summary>
		/// Hidden children also receive the full rectangle, so all children overlap and visibility
		/// alone decides which one is seen.
		/// </summary>
		protected override void LayoutChildren (double x, double y, double width, double height)
		{

			foreach (View child in Children) {

				LayoutChildIntoBoundingRegion (child, new Rectangle (x, y, width, height));
			}
		}

		#region IPageLayout implementation

		bool IPageLayout.IsVisible {
			get {
				return base.IsVisible;
			}
			set {
				base.IsVisible = value;
			}
		}

		#endregion

	}
}
