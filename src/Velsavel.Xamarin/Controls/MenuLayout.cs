/*
 * Draws the navigation bar: a horizontal row of MenuLayoutItem icons and a strip for the current
 * page's SubMenuLayoutItem icons, plus an app logo and title on non-phone idioms. The constructor
 * builds these children for the device idiom. LayoutChildren positions them with absolute bounds
 * on each layout pass: the sub-menu strip goes above the icon row on phones and below it
 * otherwise. The ICollection members read and change the icon row directly and invalidate layout,
 * so phone padding is recomputed for the new count. MainPageView sets SubMenuTitle and
 * SubMenuItems each time it switches pages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
   
    public class MenuLayout : AbsoluteLayout, ICollection<MenuLayoutItem>, IEnumerable<MenuLayoutItem>
    {
        public const double PageMenuPhoneItemIconSize = 60.0;
        public const double PageMenuTabletItemIconSize = 60.0;
        /// <summary>
        /// The phone height of 100 equals the 30-unit sub-menu strip plus the 70-unit icon row. The
        /// tablet height of 120 equals the 70-unit row plus the 50-unit strip. The layout methods
        /// stack these two parts to fill exactly these heights.
        /// </summary>
        public const double PageMenuPhoneHeight = 100;
        public const double PageMenuTabletHeight = 120;
        public const double PageMenuTabletIconSpacing = 30.0;

        public const double SubMenuPhoneHeight = 30;
        public const double SubMenuTabletHeight = 50;
        public const double SubMenuPhoneIconSize = 30.0;
        public const double SubMenuTabletIconSize = 30.0;
        public const double SubMenuPhoneIconSpacing = 25;
        public const double SubMenuTabletIconSpacing = 50;

        /// <summary>
        /// The tablet logo sits at x=0 and is 80 wide. The 10 margin puts the sub-menu title at
        /// x=90, which matches the 90 left padding of the icon row.
        /// </summary>
        public const double AppLogoTabletHeight = 120;
        public const double AppLogoTabletWidth = 80;
        public const double AppLogoTabletMargin = 10;
        public const double IconPadding = 10d;
        
        static string DefaultIconResource = "Xamarin.Velsavel.Images.logo.png";
        
        static Color MenuBackground = Color.Green;
        static Color PageMenuPhoneBackground = Color.FromHex ("e0dcdc");
        static Color PageMenuTabletBackground = Color.FromHex ("e0dcdc");
        static Color SubMenuPhoneBackground = Color.FromHex ("353535");
        static Color SubMenuTabletBackground = Color.FromHex ("353535");

        StackLayout pageMenuItemsLayout;
        RelativeLayout pageSubMenuItemsLayout;
        Label pageSubMenuTitle;

        Image appLogoImage;

        public string SubMenuTitle {
            get { return pageSubMenuTitle.Text; }
            set { pageSubMenuTitle.Text = value; }
        }

        public IEnumerable<SubMenuLayoutItem> SubMenuItems {
            get { return GetSubMenuItems ();}
            set { SetSubMenuItems (value); }
        }

        /// <summary>
        /// The constructor sets this per idiom: 65 square on phone and 70 square otherwise. Add
        /// copies it onto every item, and LayoutForPhone uses its width to space the icons.
        /// </summary>
        Size iconSize = Size.Zero;

        public MenuLayout ()
        {
            if (Device.Idiom == TargetIdiom.Phone) {
                InitForPhone ();
            }
            else {
                InitForTablet ();
            }

            var gestRecg = new TapGestureRecognizer ();
            gestRecg.Tapped += gestRecg_Tapped;
            GestureRecognizers.Add (gestRecg);
        }

        void gestRecg_Tapped (object sender, EventArgs e)
        {
        }

        void InitForPhone()
        {
            // (1) to adjust the height of the menu 
            HeightRequest = PageMenuPhoneHeight;
            HorizontalOptions = LayoutOptions.StartAndExpand;
            VerticalOptions = LayoutOptions.End;
            BackgroundColor = MenuBackground;
            iconSize = new Size(65, 65); // (2) set the Menu icon size
            
            pageMenuItemsLayout = new StackLayout(){ Orientation = StackOrientation.Horizontal };
            pageSubMenuItemsLayout = new RelativeLayout();
            // On phone, neither the logo nor the title label is added to any layout, so the
            // sub-menu strip starts empty.
            appLogoImage = new Image ();
            pageSubMenuTitle = new Label ();

            pageMenuItemsLayout.HorizontalOptions = LayoutOptions.Center;
            pageMenuItemsLayout.VerticalOptions = LayoutOptions.Center;
            pageMenuItemsLayout.HeightRequest = 70;
            // (3) to adjust the main menu background color
            pageMenuItemsLayout.BackgroundColor = PageMenuPhoneBackground;
            pageMenuItemsLayout.Padding = new Thickness (5.0);
            // (4) adjust the sub menu
            pageSubMenuItemsLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            pageSubMenuItemsLayout.HeightRequest = SubMenuPhoneHeight;
            pageSubMenuItemsLayout.BackgroundColor = SubMenuPhoneBackground;
            pageSubMenuItemsLayout.Padding = new Thickness(0,0);

            // (4) to add main menu/sub menu to the screen
            Children.Add (pageMenuItemsLayout);
            Children.Add (pageSubMenuItemsLayout);

        }

        void InitForTablet()
        {
            HeightRequest = PageMenuTabletHeight;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.Start;
            BackgroundColor = MenuBackground;
            iconSize = new Size(70, 70);

            pageMenuItemsLayout = new StackLayout(){ Orientation = StackOrientation.Horizontal };
            pageSubMenuItemsLayout = new RelativeLayout();
            appLogoImage = new Image ();
            pageSubMenuTitle = new Label ();

            appLogoImage.HeightRequest = AppLogoTabletHeight;
            appLogoImage.WidthRequest = AppLogoTabletWidth;
            appLogoImage.HorizontalOptions = LayoutOptions.Start;
            appLogoImage.VerticalOptions = LayoutOptions.Start;
            appLogoImage.Source = ImageSource.FromResource (DefaultIconResource);
            pageSubMenuTitle.Font = Font.SystemFontOfSize (32.0, FontAttributes.Bold);
            pageSubMenuTitle.TextColor = Color.White;
            pageMenuItemsLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            pageMenuItemsLayout.BackgroundColor = PageMenuTabletBackground;
            pageMenuItemsLayout.Padding = new Thickness (90, 5, 5, 5);
            pageMenuItemsLayout.HeightRequest = 70;
            pageMenuItemsLayout.Spacing = PageMenuTabletIconSpacing;
            pageSubMenuItemsLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            pageSubMenuItemsLayout.HeightRequest = SubMenuTabletHeight;
            pageSubMenuItemsLayout.BackgroundColor = SubMenuTabletBackground;
            // The title is pinned at x=90, y=0. As the strip's first child, it is also the anchor
            // that SetSubMenuItems uses for the first sub-menu item.
            pageSubMenuItemsLayout.Children.Add (pageSubMenuTitle,
                Constraint.Constant(AppLogoTabletWidth + AppLogoTabletMargin),
                Constraint.Constant(0));

            Children.Add (pageMenuItemsLayout);
            Children.Add (pageSubMenuItemsLayout);
            // The logo is added last, so it draws over both rows it overlaps.
            Children.Add (appLogoImage);
        }

        /// <summary>
        /// Spreads the icons evenly. The width left after all icons is split across the gaps, and
        /// the same value is used as left and right padding. Example: 4 icons of 65 in a 400-wide
        /// bar leave 140, and dividing by 3 gaps gives about 46.7. With one icon the leftover is
        /// halved (400-65=335, giving 167.5). With no icons the whole width is halved. If the icons
        /// exceed the width, the padding is 0.
        /// </summary>
        void LayoutForPhone()
        {
            double wid = Count * iconSize.Width;
            wid = Width > wid ? Width - wid : 0d;
            wid /= Count > 1 ? (double)(Count - 1) : 2d;
            
            pageMenuItemsLayout.Padding = new Thickness(wid,10.0,wid,5.0);   // (1) adjust the icon padding
            // Phone puts the sub-menu strip at y=0 and the icon row directly beneath it at y=30,
            // both at full width.
            AbsoluteLayout.SetLayoutBounds (pageMenuItemsLayout, new Rectangle(0, this.pageSubMenuItemsLayout.HeightRequest, Width, this.pageMenuItemsLayout.HeightRequest));
            AbsoluteLayout.SetLayoutBounds (pageSubMenuItemsLayout, new Rectangle(0,0, Width, this.pageSubMenuItemsLayout.HeightRequest));
        }

        void LayoutForTablet()
        {
            // Tablet reverses this, with icons at y=0 and the strip at y=70. The logo at (0,2)
            // measures 80 by 128 and spans both.
            AbsoluteLayout.SetLayoutBounds (appLogoImage, new Rectangle(0,2, AppLogoTabletWidth, this.appLogoImage.HeightRequest + 8));
            AbsoluteLayout.SetLayoutBounds (pageMenuItemsLayout, new Rectangle(0, 0, Width, this.pageMenuItemsLayout.HeightRequest));
            AbsoluteLayout.SetLayoutBounds (pageSubMenuItemsLayout, new Rectangle(0, this.pageMenuItemsLayout.HeightRequest, Width, this.pageSubMenuItemsLayout.HeightRequest));
        }  

        /// <summary>
        /// Both hooks only request a new layout pass, and that pass recomputes the phone padding
        /// for the new item count.
        /// </summary>
        public void OnPageMenuItemAdded (MenuLayoutItem item)
        {
            this.InvalidateLayout ();
        }
        
        public void OnPageMenuItemRemoved (MenuLayoutItem item)
        {
            this.InvalidateLayout ();
        }
        
        /// <summary>
        /// This reports the full offered width and the idiom's fixed HeightRequest, ignoring the
        /// height constraint.
        /// </summary>
        protected override SizeRequest OnSizeRequest (double widthConstraint, double heightConstraint)
        {
            return new SizeRequest (new Size (widthConstraint, HeightRequest));
        }
        
        /// <summary>
        /// Bounds are set before the base call so that the base AbsoluteLayout pass uses positions
        /// computed from the current Width.
        /// </summary>
        protected override void LayoutChildren (double x, double y, double width, double height)
        {
            if (Device.Idiom == TargetIdiom.Phone) {
                LayoutForPhone ();
            }
            else {
                LayoutForTablet ();
            }

            base.LayoutChildren (x, y, width, height);
        }

        /// <summary>
        /// This returns a new list of the strip's SubMenuLayoutItem children, including hidden
        /// ones. The type check skips the tablet title label.
        /// </summary>
        List<SubMenuLayoutItem> GetSubMenuItems ()
        {
            var items = new List<SubMenuLayoutItem> ();

            foreach (var v in pageSubMenuItemsLayout.Children) {
                var subMenuItem = v as SubMenuLayoutItem;
                if (subMenuItem != null) {
                    items.Add(subMenuItem);
                }
            }

            return items;
        }

        /// <summary>
        /// Every sub-menu item already in the strip is hidden first, so the previous page's items
        /// disappear. Items are never removed, only hidden, and an item that is already present
        /// keeps its original position constraints. Passing null leaves all of them hidden.
        /// </summary>
        void SetSubMenuItems (IEnumerable<SubMenuLayoutItem> items)
        {
            BatchBegin ();
            this.pageSubMenuItemsLayout.BatchBegin ();
            
            var subMenus = new List<SubMenuLayoutItem>();
            
            foreach (var v in pageSubMenuItemsLayout.Children) {
                var type = v;
                
                if (type is SubMenuLayoutItem) {
                    subMenus.Add(type as SubMenuLayoutItem);
                }
            }
            
            for (int i = 0; i < subMenus.Count; i++) {
                subMenus[i].IsVisible = false;
            }
            
            if (items != null) {
                // New items chain off the strip's first child, which on tablet is the title label,
                // so the first new item lands after the title. On phone, with an empty strip, the
                // first item starts at x=xSpacing.
                View prevItem = pageSubMenuItemsLayout.Children.FirstOrDefault();
                double side = Device.Idiom == TargetIdiom.Phone ? SubMenuPhoneIconSize : SubMenuTabletIconSize;
                // This centres icons vertically: on phone (30-30)/2 = 0, and on tablet (50-30)/2 =
                // 10.
                double yOffset = ((Device.Idiom == TargetIdiom.Phone ? SubMenuPhoneHeight : SubMenuTabletHeight) - side) / 2.0;
                double xSpacing = Device.Idiom == TargetIdiom.Phone ? SubMenuPhoneIconSpacing : SubMenuTabletIconSpacing;
                
                foreach (var item in items) {
                    
                    // WidthRequest, not IconSize, decides whether the item is resized to the
                    // square side.
                    if (item.WidthRequest != side) {
                        item.IconSize = new Size(side, side);
                    }
                    
                    if (!pageSubMenuItemsLayout.Children.Contains (item)) {

                        if (prevItem != null) {
                            pageSubMenuItemsLayout.Children.Add (item,
                                                                Constraint.RelativeToView(prevItem, (parent, sibling) => {
                                                                    return sibling.X + sibling.Width + xSpacing;
                                                                }),
                                                                Constraint.RelativeToView(prevItem, (parent, sibling) => {
                                                                    return yOffset;
                                                                }),
                                                                Constraint.Constant(side),
                                                                Constraint.Constant(side));
                        }
                        else {
                            pageSubMenuItemsLayout.Children.Add (item,
                                                                Constraint.Constant(xSpacing),
                                                                Constraint.Constant(yOffset),
                                                                Constraint.Constant(side),
                                                                Constraint.Constant(side));
                        }
                    }
                    
                    // Only items whose IsActive is set are shown, so an added item may stay
                    // hidden; prevItem still advances past it.
                    item.IsVisible = item.IsActive;

                    prevItem = item;
                }
            }
            
            // The batches are committed in reverse order of BatchBegin, ending the inner strip's
            // batch first.
            this.pageSubMenuItemsLayout.BatchCommit ();
            BatchCommit ();
        }
        
        // Add a new PageMenuItem to this menu
        // Item added has layout constraints set to align it horizontally in the overall layout
        public void Add (MenuLayoutItem item)
        {
            // A null item throws, and an item already in the row is skipped without error.
            if (item == null) {
                throw new Exception("Only PageMenuItem types are allowed");
            }
            if (!pageMenuItemsLayout.Children.Contains (item)) {
                // Each new item is sized to the idiom's icon size, which is the width the phone
                // padding arithmetic assumes for every icon.
                item.HeightRequest = this.iconSize.Height;
                item.WidthRequest = this.iconSize.Width;
                item.IconSize = this.iconSize;
                pageMenuItemsLayout.Children.Add (item);
                this.OnPageMenuItemAdded (item);
            }

        }

        // Remove the given item from this menu
        public bool Remove (MenuLayoutItem item)
        {
            // The removal hook runs before the removal, and only when the item is present. The
            // return value comes from Children.Remove.
            if (pageMenuItemsLayout.Children.Contains (item)) {
                this.OnPageMenuItemRemoved (item);
            }
            return pageMenuItemsLayout.Children.Remove (item);
        }
        
        // Clear all menu items from the menu layout
        public void Clear ()
        {
            // Each child is reported through an as-cast, and the hooks ignore the argument and
            // only invalidate layout.
            foreach (var item in pageMenuItemsLayout.Children) {
                this.OnPageMenuItemRemoved (item as MenuLayoutItem);
            }
            pageMenuItemsLayout.Children.Clear ();
        }
        
        //Determines whether this instance contains the specified item.
        public bool Contains (MenuLayoutItem item)
        {
            return this.pageMenuItemsLayout.Children.Contains (item);
        }
        
        //Copies the menu items into the given array.
        public void CopyTo (MenuLayoutItem[] array, int arrayIndex)
        {
            this.pageMenuItemsLayout.Children.CopyTo (array, arrayIndex);
        }
        
        //Gets the number of PageMenuItems added
        public int Count {
            get {
                // This counts every child of the icon row. Only Add inserts into that private row,
                // and only MenuLayoutItem instances, so this equals the number of menu items.
                return this.pageMenuItemsLayout.Children.Count;
            }
        }
        
        public bool IsReadOnly {
            get {
                return false;
            }
        }
        
        // Get an enumerator for iterating through PageMenuItems
        public IEnumerator<MenuLayoutItem> GetEnumerator ()
        {
            // The typed enumerator filters with OfType, while the non-generic one below yields the
            // raw children.
            return pageMenuItemsLayout.Children.OfType<MenuLayoutItem>().GetEnumerator ();
        }
        
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
        {
            return pageMenuItemsLayout.Children.GetEnumerator ();
        }
    }
}
