/*
 * Shows one of several views at a time, each stretched over the whole page area, and keeps a
 * PageMenuLayout that holds the page title and its menu items. ShowView adds a view on first use
 * and then hides every other child. The application lifecycle calls and the menu-item call are
 * passed on to overridable hooks and to the menu.
 */
using System;
using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
	public class AbsolutePageLayout : AbsoluteLayout, IPageLayout, IVelsavelView
	{
		// Views
		
		ImageSource pageIconSource;
		PageMenuLayout pageMenu;
		/// <summary>
		/// Set by OnPageSet and handed to each IVelsavelView child when ShowView first adds it.
		/// </summary>
		Page topLevelPage;
		
		View content;
		public View Content { get { return content; } private set { content = value; } }
		public ImageSource PageIconSource { get { return pageIconSource; } private set { pageIconSource = value; } }
		public PageMenuLayout PageMenu { get { return pageMenu; } private set { pageMenu = value; } }
		/// <summary>
		/// Reads and writes the menu's title, so the menu must exist first; the constructor creates
		/// it.
		/// </summary>
		public string Title {
			get { return pageMenu.Title; }
			private set { pageMenu.Title = value; }
		}

		// Layout
		public AbsolutePageLayout (string title, ImageSource iconSource)
		{
			HorizontalOptions = LayoutOptions.Fill;
			VerticalOptions = LayoutOptions.Fill;
			BackgroundColor = Color.White;
			
			pageMenu = new PageMenuLayout (title);
			pageIconSource = iconSource;
		}


		public void ApplicationInitComplete () { OnApplicationInitComplete (); }
		public void ApplicationSuspended () { OnApplicationSuspended (); }
		public void ApplicationResumed () { OnApplicationResumed (); }

		protected virtual void OnApplicationInitComplete () { }
		protected virtual void OnApplicationSuspended () { }
		protected virtual void OnApplicationResumed () { }
		
		protected PageMenuLayoutItem AddMenuItem (string title, ImageSource imageSource, bool isActive, Action<PageMenuLayoutItem> tapped)
		{
			return pageMenu.AddMenuItem (title, imageSource, isActive, tapped);
		}

		protected override void OnSizeAllocated (double width, double height)
		{
			base.OnSizeAllocated (width, height);
		}

		/// <summary>
		/// Null and the view already shown are ignored, so repeated calls do not re-run the hooks
		/// or the menu update.
		/// </summary>
		public void ShowView (View view)
		{
			if( view == null ) return;
			if( view == Content ) return;

			if(!Children.Contains(view)) {
				// Proportional bounds (0, 0, 1, 1) with all flags make the view fill the whole
				// layout at any size.
				AbsoluteLayout.SetLayoutBounds (view, new Rectangle (0, 0, 1, 1));
				AbsoluteLayout.SetLayoutFlags (view, AbsoluteLayoutFlags.All);
				Children.Add (view);
				// The page is passed only when the view is first added, so views added before
				// OnPageSet keep the old (possibly null) page.
				if (view is IVelsavelView) {
					(view as IVelsavelView).OnPageSet (topLevelPage);
				}
			}

			// Every child but the target is hidden, so only one view is visible at a time.
			foreach (View v in Children) {
				if (v == view) {
					view.IsVisible = true;
				} else {
					v.IsVisible = false;	
				}
			}
			Content = view;

			OnViewShown (view);
			InvalidateMeasure ();
			pageMenu.UpdateLayout ();
		}

		public void UpdateLayout ()
		{
			OnUpdateLayout ();
		}
			
		public virtual void UpdateLayoutComplete(Size size)
		{

		}
		public virtual void OnViewShown(View view)
		{
			
		}


		public virtual void OnShow() { }
		public virtual void OnHide() { }
		public virtual void OnIconTapped() { }
		public virtual void OnIconTappedWhenActive() { }
		public virtual void OnBackButtonPressed() { }
		public virtual void OnUpdateLayout() { }
		public virtual void OnScreenRotate(ViewOrientation newState) { }
		public void OnPageSet(Page page)
		{
			topLevelPage = page;
		}


		/// <summary>
		/// Explicit interface member that passes straight through to the view's own visibility.
		/// </summary>
		bool IPageLayout.IsVisible {
			get{
				return base.IsVisible;
			}
			set{
				base.IsVisible = value;
			}
		}

	}
}
