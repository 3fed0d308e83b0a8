/*
 * A full-size RelativeLayout page that shows exactly one of its child views at a time. ShowView
 * adds a view the first time it is shown, with constraints that make it fill the page, hides every
 * other child, records it as ActiveView, forces its layout and then calls the OnViewShown hook.
 * Subclasses react through the empty virtual hooks. The sub-menu methods set IsActive on each item
 * in SubMenuItems, which on SubMenuLayoutItem also shows or hides the item.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
	public class MenuPageView : RelativeLayout
	{
		RelativeLayout mainLayout;

		public MenuPageView()
		{
			this.HorizontalOptions = LayoutOptions.FillAndExpand;
			this.VerticalOptions = LayoutOptions.FillAndExpand;
			// The page is its own layout, so shown views become direct children of this page.
			mainLayout = this;
		}

		public string Title { get; set; }

		public View ActiveView { get; set; }
		public View PopupView { get; set; }

		public MenuLayoutItem MenuItem { get;set; }
		public IEnumerable<SubMenuLayoutItem> SubMenuItems { get; set; }

		public void ShowView(View content)
		{
			if(content == null)
				return;

			// The Contains check means each view is added only once; later calls just switch which
			// child is visible.
			if (!this.mainLayout.Children.Contains (content)) 
			{
				this.mainLayout.Children.Add (content, Constraint.Constant (0), Constraint.Constant (0),
					Constraint.RelativeToParent ((RelativeLayout parent) => {
						return parent.Width;
					}),
					Constraint.RelativeToParent ((RelativeLayout parent) => {
						return parent.Height;
					})
				);
			}
			// BatchBegin and BatchCommit wrap the visibility changes so they are applied together.
			this.BatchBegin();
			foreach (var child in this.mainLayout.Children)
			{
				if (child == content)
					child.IsVisible = true;
				else
					child.IsVisible = false;
			}
			this.BatchCommit();

			ActiveView = content;
	
			// ForceLayout is only available on Layout, so other views skip this step.
			if(content is Layout)
				(content as Layout).ForceLayout();

			OnViewShown (content);
		}

		public virtual void OnViewShown(View view)
		{
		}

		public virtual void OnShow()
		{
		}

		public virtual void OnHide()
		{
		}

		public virtual void OnIconTapped()
		{
		}

		public virtual void OnIconTappedWhenActive()
		{
		}

		public virtual void OnBackButtonPressed()
		{

		}

		/// <summary>
		/// SubMenuItems must be set before this is called, because a foreach over null throws
		/// NullReferenceException. The same holds for HideSubMenuItems and ToggleSubMenuItems.
		/// </summary>
		public void ShowSubMenuItems()
		{
			foreach (var submenuitem in SubMenuItems)
			{
				submenuitem.IsActive = true;
			}
		}

		public void HideSubMenuItems()
		{
			foreach (var submenuitem in SubMenuItems)
			{
				submenuitem.IsActive = false;
			}
		}

		public void ToggleSubMenuItems()
		{
			foreach (var submenuitem in SubMenuItems)
			{
				submenuitem.IsActive = !submenuitem.IsActive;
			}
		}

		protected override SizeRequest OnSizeRequest (double widthConstraint, double heightConstraint)
		{
			var baseSize = base.OnSizeRequest (widthConstraint, heightConstraint);
			// The full constraints are returned as the requested size, so the page asks for all
			// the space it is offered; only the minimum comes from the base measurement.
			return new SizeRequest (new Size(widthConstraint, heightConstraint), baseSize.Minimum);

		}

		protected override void OnSizeAllocated (double width, double height)
		{
			base.OnSizeAllocated (width, height);
		}
	}
}
