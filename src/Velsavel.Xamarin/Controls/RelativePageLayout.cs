/*
 * A full-size page surface that owns a page menu and shows one content view at a time. ShowView
 * adds a view on first use, sized by constraints to the whole layout, hands it the page recorded
 * by OnPageSet, hides every other child and then triggers the layout hooks. Application lifecycle
 * calls and menu item creation are forwarded to overridable hooks and to the menu.
 */
using System;
using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
	public class RelativePageLayout : Xamarin.Forms.RelativeLayout, IPageLayout, IVelsavelView
	{

		#region Fields

		ImageSource pageIconSource;
		PageMenuLayout pageMenu;


		Page topLevelPage;

		#endregion


		#region Properties

		View content;
		public View Content {
			get { return content; }
			private set { content = value; }
		}

		public ImageSource PageIconSource {
			get { return pageIconSource; }
			private set { pageIconSource = value; }
		}

		public PageMenuLayout PageMenu {
			get { return pageMenu; }
			private set { pageMenu = value; }
		}

		/// <summary>
		/// Proxied in from PageMenuLayout
		/// </summary>
		/// <value>The title.</value>
		public string Title {
			// The menu is created in the constructor, so this proxy has a target from construction
			// on.
			get { return pageMenu.Title; }
			private set { pageMenu.Title = value; }
		}

		#endregion


		#region Main

		public RelativePageLayout(string title, ImageSource iconSource)
		{
			this.HorizontalOptions = LayoutOptions.Fill;
			this.VerticalOptions = LayoutOptions.Fill;

			this.BackgroundColor = Color.White;

			pageMenu = new PageMenuLayout(title);
			pageIconSource = iconSource;
		}

		#endregion


		#region State Management

		/// <summary>
		/// The public state calls only forward to protected virtual hooks that do nothing here;
		/// subclasses override the hooks to react.
		/// </summary>
		public void ApplicationInitComplete ()
		{
			OnApplicationInitComplete ();
		}

		public void ApplicationSuspended ()
		{
			OnApplicationSuspended ();
		}

		public void ApplicationResumed ()
		{
			OnApplicationResumed ();
		}

		protected virtual void OnApplicationInitComplete () {}
		protected virtual void OnApplicationSuspended () {}
		protected virtual void OnApplicationResumed () {}

		#endregion


		#region PageLayout Interface

		protected PageMenuLayoutItem AddMenuItem (string title, ImageSource imageSource, bool isActive, Action<PageMenuLayoutItem> tapped)
		{
			return pageMenu.AddMenuItem (title, imageSource, isActive, tapped);
		}

		#endregion


		#region Layout

		protected override void OnSizeAllocated (double width, double height)
		{
			foreach (View v in Children) {
			}

			base.OnSizeAllocated (width, height);
		}

		#endregion


		#region Control

		public void ShowView (View view)
		{
			if (view == null) {
				return;
			}

			if (view == Content) {
				return;
			}

			if (!this.Children.Contains (view)) {
				// These AbsoluteLayout values mark the whole proportional area; in this
				// RelativeLayout the size comes from the constraints below, which track the
				// parent's width and height.
				AbsoluteLayout.SetLayoutBounds (view, new Rectangle (0, 0, 1, 1));
				AbsoluteLayout.SetLayoutFlags (view, AbsoluteLayoutFlags.All);

				this.Children.Add (view,
					Constraint.Constant(0),
					Constraint.Constant(0),
					Constraint.RelativeToParent ((parent) => {
					    return parent.Width;
					}),
					Constraint.RelativeToParent ((parent) => {
					    return parent.Height;
					}));

				// The page passed is whatever OnPageSet last stored, null if it has not run yet;
				// views already added are not given a later page.
				if (view is IVelsavelView) {
					(view as IVelsavelView).OnPageSet (this.topLevelPage);
				}
			}

			// Only the shown view stays visible; every other child, including earlier content, is
			// hidden rather than removed.
			foreach (var v in this.Children) {
				if (v == view) {
					view.IsVisible = true;
				} else {
					v.IsVisible = false;
				}
			}

			this.Content = view;
			this.OnViewShown (view);
			this.UpdateLayout ();

			//Spoof re-layout of content by calling relayout on menu
			this.PageMenu.UpdateLayout ();
			this.InvalidateLayout ();
		}

		#endregion


		#region Lifecycle

		public void UpdateLayout ()
		{
			OnUpdateLayout ();
		}

		public virtual void UpdateLayoutComplete (Size size)
		{

		}

		/// <summary>
		/// Layouts are forced to lay out again so a view that was hidden is arranged when shown.
		/// </summary>
		public virtual void OnViewShown (View view)
		{
			//If is a layout refresh the layout
			if (view is Layout) {
				(view as Layout).ForceLayout ();
			}
		}

		#endregion


		#region Events

		public virtual void OnShow () {}
		public virtual void OnHide () {}
		public virtual void OnIconTapped () {}
		public virtual void OnIconTappedWhenActive () { }
		public virtual void OnBackButtonPressed () {}
		public virtual void OnUpdateLayout () {}

		#endregion


		#region Orientation

		//Particularities of IPageLayout interface
		bool IPageLayout.IsVisible {
			// Explicit interface member forwarding to the inherited VisualElement.IsVisible.
			get { return base.IsVisible; }
			set { base.IsVisible = value; }
		}

		public virtual void OnScreenRotate(ViewOrientation newState)
		{
			
		}

		#endregion


		#region Add to relative parent helper

		public void OnPageSet (Page page)
		{
			this.topLevelPage = page;
		}

		#endregion
	}
}
