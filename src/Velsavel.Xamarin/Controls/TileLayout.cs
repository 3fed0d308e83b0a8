/*
 * Arranges visible children in a left-to-right grid whose column count comes from the layout
 * width. DoLayout runs whenever the size changes or a child is added or removed, and it returns
 * early if width, height and child count all match the previous pass. Between BatchChildEditBegin
 * and BatchChildEditCommit every layout request is ignored, and the commit runs a single pass.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
	public class TileLayout : AbsoluteLayout
	{
		public int Spacing { get;set; }

		public TileLayout()
		{
			Spacing = 10;

			VerticalOptions = LayoutOptions.FillAndExpand;
			HorizontalOptions = LayoutOptions.FillAndExpand;

			SizeChanged += OnSizeChanged;

			ChildAdded += OnChildAdded;
			ChildRemoved += OnChildRemoved;
		}
			
		int itemsPerRow = 0;
		int prevCount = 0;
		/// <summary>
		/// Starting at -99 ensures the first pass with a positive size never matches the cached
		/// values.
		/// </summary>
		double prevWidth = -99, prevHeight = -99;
		bool isChildBatchEdit;

		public void DoLayout ()
		{
			double width = Width;
			double height = Height;

			if (isChildBatchEdit)
				return;
			
			if (width <= 0 || height <= 0)
				return;

			// Visibility changes of a child do not count as a change, so they alone do not cause a
			// new pass.
			if (width == prevWidth && height == prevHeight && Children.Count == prevCount)
				return;
			
			prevWidth = width;
			prevHeight = height;
			prevCount = Children.Count;

			// Example: width 1000 with Spacing 10 gives 1000/410 = 2.43, which becomes 2 per row.
			// Width 300 gives 0.73, which is raised to 1.
			itemsPerRow = (int)Math.Max (1, width / (400 + Spacing));

			int x = 0;
			int y = 0;

			// Integer division: a Spacing of 10 gives 5, and a Spacing of 7 gives 3.
			int startPos = Spacing / 2;

			foreach (var child in Children)
			{
				if (!child.IsVisible)
					continue;
				
				// Each child's offset uses its own current size, so the grid lines up when tiles
				// share one size. Example: a 400-wide child in column 1 with Spacing 10 gets x = 5
				// + 1 × 410 = 415.
				var childX = startPos + (x * (child.Width + Spacing));
				var childY = startPos + (y * (child.Height + Spacing));
				AbsoluteLayout.SetLayoutBounds (child, new Rectangle (childX, childY, child.Width, child.Height));

				x++;

				if (x >= itemsPerRow) 
				{
					x = 0;
					y++;
				}
			}
		}

		public void BatchChildEditBegin()
		{
			isChildBatchEdit = true;
		}

		public void BatchChildEditCommit()
		{
			isChildBatchEdit = false;
			// This pass still returns early if size and child count are the same as the previous
			// pass.
			DoLayout ();
		}

		void OnTileTapped(View view, object args)
		{

		}

		void OnSizeChanged(object sender, EventArgs e)
		{
			DoLayout ();
		}

		void OnChildAdded(object sender, ElementEventArgs e)
		{
			DoLayout ();
		}
		void OnChildRemoved(object sender, ElementEventArgs e)
		{
			DoLayout ();
		}
	}
}
