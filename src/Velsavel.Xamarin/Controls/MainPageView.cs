/*
 * Hosts a set of MenuPageView pages in one grid, pairs each with a MenuLayoutItem in a MenuLayout
 * bar, and shows only the page whose item was tapped. AddPage registers a page, wires its item's
 * tap events and makes the first page added the active one. SetPageViewAsContent then swaps
 * visibility, calls the OnHide and OnShow hooks, and pushes the page's title and sub-menu items
 * into the bar. The constructor stores the instance in a static field so the static
 * ShowPageByName, ShowOverlay, HideOverlay and HandleBackButtonPress calls can reach it; each of
 * these does nothing before any instance exists. A full-size Frame stacked over both rows serves
 * as a popup overlay.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
    public class MainPageView : Grid 
    {
        /// <summary>
        /// Every constructor call sets this, so the static helpers act on the most recently created
        /// view.
        /// </summary>
        static MainPageView mainPage = null;
        static Size menuIconSize = Device.Idiom == TargetIdiom.Phone ? new Size (60.0, 60.0) : new Size (60.0, 60.0);

        MenuPageView activeMenuPage;
        MenuLayoutItem activeMenuItem;
        MenuLayout menuLayout;
        AbsoluteLayout contentAreaLayout;
        Frame popupLayout;
        ContentView popupContentView;

        /// <summary>
        /// Only AddPage fills this; ShowPageByName searches its keys by title.
        /// </summary>
        private Dictionary<MenuLayoutItem, MenuPageView> menuItemAndPageList;
        public Dictionary <MenuLayoutItem, MenuPageView> MenuAndPages {
            get { return menuItemAndPageList; }
        }

        public MainPageView() 
        {
            mainPage = this;
            
            activeMenuItem = null;

            menuItemAndPageList = new Dictionary<MenuLayoutItem, MenuPageView>();

            menuLayout = new MenuLayout();
            contentAreaLayout = new AbsoluteLayout() {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            BackgroundColor = Color.Silver;

            // Phone puts the menu below the content, and other idioms put it above. Both branches
            // add the two rows that the popup frame from InitPopupOverlay later spans.
            if (Device.Idiom == TargetIdiom.Phone) {
                InitForPhone();
            }
            else {
                InitForTablet();
            }

            InitPopupOverlay();
        }
        
        public void AddPage (MenuPageView page, string iconsource, View popUpView = null)
        {
            AddPage (page, ImageSource.FromResource (iconsource), popUpView);
        }

        public void AddPage (MenuPageView page, ImageSource iconsource, View popUpView = null)
        {
            // A page that is already hosted is ignored, so adding it twice does not create a
            // second menu item.
            if (contentAreaLayout.Children.Contains (page)) {
                return;
            }

            var menuitem = new MenuLayoutItem (page.Title, iconsource);
     
            page.MenuItem = menuitem;

            // Each tap first lets the page react and then makes it the visible content.
            // ItemTappedWhenActive only notifies the page and does not switch pages.
            menuitem.ItemTapped += (s, e) => {
                page.OnIconTapped ();
                SetPageViewAsContent (menuitem, page);
            };

            menuitem.ItemTappedWhenActive += (s, e) => {
                page.OnIconTappedWhenActive ();
            };
        
            menuLayout.Add (menuitem);

            menuItemAndPageList.Add (menuitem, page);
      
            // Pages start hidden, and SetPageViewAsContent is the only place that shows one.
            page.IsVisible = false;
            contentAreaLayout.Children.Add (page);
       
            //if no active page, set the first page added to be active page
            if (activeMenuPage == null) {
                SetPageViewAsContent (menuitem, page);
            }
        }

        public static void ShowPageByName (string name)
        {
            if (mainPage != null ) {
                // This matches the exact title. With duplicate titles the first match wins, and an
                // unknown name does nothing.
                MenuLayoutItem menu = mainPage.MenuAndPages.Keys.FirstOrDefault (q => q.Title == name);

                if (menu != null) {
                    menu.ForceIconTapped ();
                }
            }
        }

        public static void ShowOverlay (View content)
        {
            if (mainPage != null) {
                mainPage.OnShowOverlay (content);
            }
        }

        public static void HideOverlay ()
        {
            if (mainPage != null) {
                mainPage.OnHideOverlay ();
            }
        }

        public static void HandleBackButtonPress ()
        {
            if (mainPage != null) {
                mainPage.OnHandleBackButtonPress ();
            }
        }

        /// <summary>
        /// This forwards back-button handling to the page currently shown. Before any page is added
        /// it does nothing.
        /// </summary>
        internal void OnHandleBackButtonPress ()
        {
            if (activeMenuPage != null) {
                activeMenuPage.OnBackButtonPressed ();
            }
        }

        /// <summary>
        /// This replaces any previous overlay content. The frame spans both grid rows, so while it
        /// is visible it lies over the page and the menu.
        /// </summary>
        void OnShowOverlay (View content)
        {
            popupContentView.Content = content;
            popupLayout.IsVisible = true;
        }

        /// <summary>
        /// This clears the content as well as hiding the frame. The Close button only hides the
        /// frame.
        /// </summary>
        void OnHideOverlay ()
        {
            popupContentView.Content = null;
            popupLayout.IsVisible = false;
        }

        void InitForPhone()
        {
            // Device.OnPlatform picks 25 on iOS and 0 on Android and Windows Phone, so only iOS
            // gets a top inset. Windows then gets no padding at all.
            Padding = new Thickness(0, Device.OnPlatform(25, 0, 0), 0, 0);
            if (Device.OS == TargetPlatform.Windows) {
                Padding = new Thickness(0);
            }

            BackgroundColor = Color.White;
            VerticalOptions = LayoutOptions.Fill;
            HorizontalOptions = LayoutOptions.Fill;

            // Row 0 takes the remaining height for content, and row 1 is fixed at the menu's phone
            // height of 100.
            ColumnDefinitions.Add (new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            RowDefinitions.Add (new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            RowDefinitions.Add (new RowDefinition() { Height = new GridLength(MenuLayout.PageMenuPhoneHeight) });

            Children.Add (contentAreaLayout, 0, 0);
            Children.Add (menuLayout, 0, 1);
        }

        void InitForTablet()
        {
            Padding = new Thickness(0, Device.OnPlatform(25, 0, 0), 0, 0);
            if (Device.OS == TargetPlatform.Windows) {
                Padding = new Thickness(0);
            }

            BackgroundColor = Color.White;
            VerticalOptions = LayoutOptions.Fill;
            HorizontalOptions = LayoutOptions.Fill;

            // Tablet reverses the order: the menu gets the fixed first row of 120, and the content
            // fills row 1.
            ColumnDefinitions.Add (new ColumnDefinition(){Width = new GridLength(1, GridUnitType.Star)});
            RowDefinitions.Add (new RowDefinition(){Height = MenuLayout.PageMenuTabletHeight});
            RowDefinitions.Add (new RowDefinition(){Height = new GridLength(1, GridUnitType.Star)});

            Children.Add (contentAreaLayout, 0, 1);
            Children.Add (menuLayout, 0, 0);
        }

        void InitPopupOverlay()
        {
            // This local grid shares the field's name. It becomes the frame's inner content, while
            // this.popupLayout below is the Frame itself.
            var popupLayout = new Grid() {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill
            };
            popupLayout.RowDefinitions.Add(new RowDefinition() {Height = new GridLength(1, GridUnitType.Star)});
            // The top row holds the caller's content, and the 80-unit bottom row holds the Close
            // button.
            popupLayout.RowDefinitions.Add(new RowDefinition() {Height = new GridLength(80)});

            var bottombtn = new Button { Text = "Close", TextColor = Color.White, BackgroundColor = Color.Blue, HeightRequest = 40, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.End };
            // This only hides the frame. The content stays in popupContentView until HideOverlay
            // or the next ShowOverlay replaces it.
            bottombtn.Clicked += (s, e) => { this.popupLayout.IsVisible = false; };

            popupContentView = new ContentView() { VerticalOptions = LayoutOptions.StartAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };
            popupLayout.Children.Add (bottombtn, 0, 1);
            popupLayout.Children.Add (popupContentView, 0, 0);

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) => {
            };

            this.popupLayout = new Frame {
                BackgroundColor = Color.FromHex ("FAFFFFFF"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = popupLayout,
                GestureRecognizers = { tapGestureRecognizer },
                IsVisible = false,
                Padding = 40
            }; 

            // The frame is added without a row or column, so it sits at row 0, column 0. Spanning
            // two rows lets it cover content and menu in either layout, and being added last
            // places it above them.
            if (!Children.Contains (this.popupLayout)) {
                Children.Add (this.popupLayout);
                SetRowSpan (this.popupLayout, 2 );
            }

        }

        /// <summary>
        /// Order matters here. The old item and page are deactivated and OnHide runs before the new
        /// page is shown, so at most one page is visible and active. Visibility is toggled inside
        /// BatchBegin/BatchCommit so the content area is laid out once for the whole loop.
        /// </summary>
        void SetPageViewAsContent(MenuLayoutItem menuItem, MenuPageView content)
        {
            if (activeMenuItem != null) {
                activeMenuItem.IsActive = false;
            }

            if (activeMenuPage != null) {
                activeMenuPage.OnHide ();
                activeMenuPage = null;
            }

            contentAreaLayout.BatchBegin();

            foreach (var page in contentAreaLayout.Children) {
                if (page == content) {
                    page.IsVisible = true;
                }
                else {
                    page.IsVisible = false;
                }
            }

            contentAreaLayout.BatchCommit();

            content.OnShow ();

            // The menu bar's sub-menu strip is refilled from the newly shown page on every switch.
            menuLayout.SubMenuTitle = content.Title;
            menuLayout.SubMenuItems = content.SubMenuItems;

            menuItem.IsActive = true;
            activeMenuItem = menuItem;

            activeMenuPage = content;
        }

    }
}
