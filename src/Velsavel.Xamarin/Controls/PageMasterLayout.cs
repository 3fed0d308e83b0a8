/*
 * Hosts several page views, shows one at a time, and arranges a strip of tappable page icons, a
 * menu background, the current page's menu and, on tablets, an application logo around it,
 * choosing the arrangement from device idiom and orientation. Adding an IPageLayout child creates
 * its icon through OnAdded; tapping an icon goes through OnPageIconTapped to ShowPage and
 * SetCurrentPage, which hide the old page, switch visibility and icon opacity, then request a new
 * layout pass. LayoutChildren records the size it receives in layoutSize and hands off to one
 * routine per idiom and orientation, which also reports the page's area through
 * UpdateLayoutComplete. Every invalidation or child addition resets layoutSize to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{

    

    public class PageMasterLayout : Layout<View>
    {
        /// <summary>
        /// Static, so it applies to every instance; SetVisualDebug checks it before doing anything.
        /// </summary>
        public static bool EnableDebugLayouts = false;
        /// <summary>
        /// Indexed by nesting depth in SetVisualDebug, so its length caps how many levels get
        /// tinted.
        /// </summary>
        Color[] debugColors = new Color[]
        { 
            Color.Pink, Color.Purple,Color.Blue, Color.Lime, Color.Yellow, Color.Blue
        };

        #region Resources
        /// <summary>
        /// Embedded resource name loaded by the parameterless constructor as the logo.
        /// </summary>
        static string DefaultIconResource = "Xamarin.Velsavel.Images.logo.png";
        static Color MenuBackground = Color.Green;
        static Color MasterBackgroundColor = Color.FromHex("e0dcdc");
        static Color PageMenuBackgroundColor = Color.FromHex("353535");
        #endregion

        #region Member Variables
        Image applicationIconImage;
        PageIconsLayout pageIconsLayout;

        View pageMenuLayoutBG;

        /// <summary>
        /// The enclosing Page last seen by OnParentSet, kept so descendants are notified only when
        /// it changes.
        /// </summary>
        Page topLevelPage;
        #endregion

        /// <summary>
        /// Icon for one hosted page. A tap forwards that page to its master, and opacity marks
        /// whether it is current.
        /// </summary>
        public class PageIconView : Image
        {
            public const double OpacityInactive = 0.4;
            public const double OpacityActive = 1.0;
            public Xamarin.Forms.TapGestureRecognizer TapRecognizer { get; private set; }
            public PageMasterLayout Master { get; private set; }
            public IPageLayout Page { get; private set; }

            public PageIconView(PageMasterLayout master,IPageLayout page)
            {
                this.Master = master;
                this.Page = page;
                this.Source = page.PageIconSource;
                TapRecognizer = new Xamarin.Forms.TapGestureRecognizer();
                TapRecognizer.Tapped += TapRecognizer_Tapped;
                this.GestureRecognizers.Add(TapRecognizer);
                // Icons start dimmed, and SetCurrentPage raises the current one to OpacityActive.
                Opacity = OpacityInactive;
            }

            void TapRecognizer_Tapped(object sender, EventArgs e)
            {
                this.Master.OnPageIconTapped(this.Page);
            }

           
        }

        /// <summary>
        /// Lays out page icons as a row, or as a column for a phone in landscape.
        /// </summary>
        public class PageIconsLayout : Layout<PageIconView>
        {
            public double Spacing { get; set; }
            public Size IconSize { get; set; }

            /// <summary>
            /// With 3 icons of 60x60 and spacing 7, the column request is 60 x 201 and the row
            /// request is 201 x 60.
            /// </summary>
            protected override Xamarin.Forms.SizeRequest OnSizeRequest(double widthConstraint, double heightConstraint)
            {
                Size s;
                // The column is chosen when the constraint is wider than tall. In phone landscape
                // the parent gives this layout a tall, narrow rectangle, and LayoutChildren then
                // tests the rectangle it actually receives.
                if(widthConstraint> heightConstraint && Device.Idiom == TargetIdiom.Phone)
                    s = new Size(IconSize.Width, (IconSize.Height + Spacing) * Children.Count);
                else
                    s = new Size((IconSize.Width + Spacing) * Children.Count, IconSize.Height);

                return new SizeRequest(s);
            }

            protected override void LayoutChildren(double x, double y, double width, double height)
            {
                // Each icon is inset by one unit on every side, so a 60x60 slot holds a 58x58
                // image.
                var StartX = 1;
                var StartY = 1;
                var dX = IconSize.Width - StartX * 2;
                var dY = IconSize.Height - StartY * 2;
                if (width < height && Device.Idiom == TargetIdiom.Phone)
                {
                    for (int i = 0; i < Children.Count; i++)
                    {
                        // Column mode steps each icon down by IconSize.Width + Spacing, 67 on a
                        // phone.
                        Layout.LayoutChildIntoBoundingRegion(Children[i], new Rectangle(StartX, StartY + (IconSize.Width + Spacing) * i, dX, dY));
                    }
                    return;
                }
                // The row pitch adds the start offset, so phone icons are 1 + 60 + 7 = 68 apart
                // and tablet icons 81 apart.
                var target = StartX +IconSize.Width+Spacing;
                // Phone rows are centred: with width 400 and 3 icons, (400 - 204) / 2 = 98, so
                // icons start at 98, 166 and 234. Tablet rows start at 0.
                var StartX2 = Device.Idiom == TargetIdiom.Phone ? (width - target * Children.Count) / 2 : 0;
                for (int i = 0; i < Children.Count; i++)
                {
                    Layout.LayoutChildIntoBoundingRegion(Children[i], new Rectangle(StartX2, StartY, dX, dY));
                    StartX2 += target;
                }
            }
        }

        /// <summary>
        /// Only children of the concrete PageLayout type, used by the title lookup in
        /// ShowPage(string).
        /// </summary>
        private IEnumerable<PageLayout> Pages { get { return Children.OfType<PageLayout>(); } }
        /// <summary>
        /// The page being shown, or null while no page is hosted.
        /// </summary>
        private IPageLayout currentPageLayout;

        public PageMasterLayout() : this(ImageSource.FromResource(DefaultIconResource))
        {
        }

        public PageMasterLayout(ImageSource appLogoSource)
        {

            this.BackgroundColor = MasterBackgroundColor;
            applicationIconImage = new Image { Source = appLogoSource };

            // Icon size and spacing follow the idiom: 60x60 with spacing 7 on phones, 70x70 with
            // spacing 10 elsewhere.
            pageIconsLayout = new PageIconsLayout { Spacing = Device.Idiom == TargetIdiom.Phone ? 7 : 10,IconSize = (Device.Idiom == TargetIdiom.Phone) ? new Size(60, 60) : new Size(70, 70) };
            pageMenuLayoutBG = new BoxView { BackgroundColor = PageMenuBackgroundColor };
            
            // These three are not IPageLayout, so OnAdded creates no icons for them. The
            // background is added first so that views added after it can draw over it.
            this.Children.Add(pageMenuLayoutBG);
            this.Children.Add(applicationIconImage);
            this.Children.Add(pageIconsLayout);
        }

        /// <summary>
        /// Forwarded to every hosted page in child order, not only the current one. The next two
        /// methods do the same.
        /// </summary>
        public void ApplicationInitComplete()
        {
            foreach (var page in Children.OfType<IPageLayout>())
                page.ApplicationInitComplete();
        }

        public void ApplicationSuspended()
        {
            foreach (var page in Children.OfType<IPageLayout>())
                page.ApplicationSuspended();
        }

        public void ApplicationResumed()
        {
            foreach (var page in Children.OfType<IPageLayout>())
                page.ApplicationResumed();
        }

        protected override void OnAdded(View view)
        {
            // Non-page children, such as the chrome added by the constructor or a page's menu,
            // pass straight through without an icon.
            if (view is IPageLayout)
                OnAdded((IPageLayout)view as IPageLayout);
        }

        protected override void OnRemoved(View view)
        {
            if (view is IPageLayout)
                OnRemoved(view as IPageLayout);
        }

        /// <summary>
        /// The icon is created before the base handling runs. When no page is current yet, the
        /// first page added becomes current and gets OnShow.
        /// </summary>
        protected void OnAdded(IPageLayout view)
        {
            pageIconsLayout.Children.Add(new PageIconView(this, view));

            base.OnAdded(view as View);

            if (currentPageLayout == null)
            {
                SetCurrentPage(view);
            }
        }

        protected void OnRemoved(IPageLayout view)
        {
            // Finds the icon by matching page reference. A page with no icon is simply skipped.
            var pageIcon = pageIconsLayout.Children.OfType<PageIconView>().FirstOrDefault(q => q.Page == view);
            if (pageIcon != null)
                pageIconsLayout.Children.Remove(pageIcon);

            base.OnRemoved(view as View);
        }

        /// <summary>
        /// Both the page and its menu become children of this layout, and the page must derive from
        /// View.
        /// </summary>
        public void AddPage(IPageLayout page)
        {
            if (page is Layout)
                SetVisualDebug(page as Layout);

            if (page is View)
            {
                // Children.Add runs OnAdded, so the icon is created here, and a first page is
                // already made current before the check below.
                this.Children.Add(page as View);
                this.Children.Add(page.PageMenu);

                if (currentPageLayout == null)
                    currentPageLayout = page;
            }
            else
                throw new Exception("Page must be based on a View");
        }

        public void RemovePage(IPageLayout page)
        {
            if (page is View)
            {
                // Removing the view runs OnRemoved, which also removes the page's icon.
                this.Children.Remove(page as View);
                this.Children.Remove(page.PageMenu);

                // If the current page was removed, the first remaining page is shown. With no
                // pages left, a layout pass is still requested so the old page's area is redrawn.
                if (page == currentPageLayout)
                {
                    currentPageLayout = null;
                    var next = Children.OfType<IPageLayout>().FirstOrDefault();
                    if (next != null)
                        ShowPage(next);
                    else
                        InvalidateLayout();
                }
            }
            else
                  throw new Exception("Page must be based on a View");
        }

        /// <summary>
        /// Matches titles only among PageLayout children. An unknown title does nothing.
        /// </summary>
        public void ShowPage(string title)
        {
            var page = Pages.FirstOrDefault(q => q.Title == title);
            if (page != null)
                ShowPage(page);
        }

        /// <summary>
        /// Setting the page alone does not reposition anything; the invalidation makes
        /// LayoutChildren place the new page and its menu.
        /// </summary>
        public void ShowPage(IPageLayout page)
        {
            SetCurrentPage(page);
            this.InvalidateLayout();
        }

        /// <summary>
        /// Only the current page is told about the rotation.
        /// </summary>
        public virtual void OnScreenRotate(ViewOrientation newState)
        {
            if (currentPageLayout != null)
                currentPageLayout.OnScreenRotate(newState);
        }

        /// <summary>
        /// Does nothing when the page is already current. Otherwise page must not be null, because
        /// OnShow is called on it directly.
        /// </summary>
        internal void SetCurrentPage(IPageLayout page)
        {
            if(page != currentPageLayout)
            {
                // The old page gets OnHide before currentPageLayout changes, so both callbacks see
                // the expected page as current.
                if(currentPageLayout!=null)
                    currentPageLayout.OnHide();

                currentPageLayout = page;
                page.OnShow();

                // Walks the icons, not the children, so every page with an icon has it and its
                // menu hidden or shown together.
                foreach(var icon in pageIconsLayout.Children)
                {
                    icon.Opacity = icon.Page == currentPageLayout ? PageIconView.OpacityActive : PageIconView.OpacityInactive;
                    icon.Page.IsVisible = icon.Page == currentPageLayout;
                    icon.Page.PageMenu.IsVisible = icon.Page == currentPageLayout;
                }
                
                page.UpdateLayout();
                page.PageMenu.UpdateLayout();
            }
        }
        
        internal void OnPageIconTapped(IPageLayout page)
        {
            // A tap on another page gives it OnIconTapped before it is shown. A tap on the page
            // already shown gets only OnIconTappedWhenActive.
            if(page != currentPageLayout)
            {
                page.OnIconTapped();
                ShowPage(page);
            }
            else
            {
                page.OnIconTappedWhenActive();
            }
        }

        /// <summary>
        /// Back presses go only to the current page, and are ignored when there is none.
        /// </summary>
        internal void OnHandleBackButtonPress()
        {
            if (currentPageLayout != null)
                currentPageLayout.OnBackButtonPressed();
        }

        protected override void OnParentSet()
        {
            var newTopLevelPage = this.FindParent<Page>();
            // Descendants are notified only when the enclosing Page actually changes, including a
            // change to null.
            if (newTopLevelPage != topLevelPage)
            {
                this.topLevelPage = newTopLevelPage;
                foreach (var child in this.FindChildren<IVelsavelView>())
                    child.OnPageSet(newTopLevelPage);
            }

            base.OnParentSet();
        }

        Size layoutSize = Size.Zero;
        public Size LayoutSize
        {
            get
            {
                return layoutSize;
            }
        }

        /// <summary>
        /// Taken from the last laid-out size. A square or zero size, as right after an
        /// invalidation, reports Landscape.
        /// </summary>
        public ViewOrientation LayoutOrientation
        {
            get
            {
                if (layoutSize.Height > layoutSize.Width)
                    return ViewOrientation.Portrait;
                else
                    return ViewOrientation.Landscape;
            }
        }


        /// <summary>
        /// These three overrides clear layoutSize, so LayoutSize stays zero until the next
        /// LayoutChildren pass.
        /// </summary>
        protected override void InvalidateLayout()
        {
            layoutSize = Size.Zero;
            base.InvalidateLayout();
        }

        protected override void InvalidateMeasure()
        {
            layoutSize = Size.Zero;
            base.InvalidateMeasure();
        }

        protected override void OnChildAdded(Element child)
        {
            layoutSize = Size.Zero;
            base.OnChildAdded(child);
        }

        /// <summary>
        /// Requests exactly the space offered, as both the preferred and the minimum size, so the
        /// master fills its parent.
        /// </summary>
        protected override Xamarin.Forms.SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            return new Xamarin.Forms.SizeRequest(new Size(widthConstraint, heightConstraint), new Size(widthConstraint, heightConstraint));
        }

        #region Layout
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            // layoutSize is recorded before the idiom and orientation routine runs.
            var size = layoutSize = new Size(width, height);
            DebugXamarin.Write("PAGEMASTERLAYOUT: laying into x:{0} y:{1} w:{2} h:{3}", x, y, width, height);
            if (Device.Idiom == TargetIdiom.Phone)
            {
                // Equal width and height counts as portrait here.
                if (width > height)
                {
                    LayoutChildrenForPhoneLandscape(x, y, width, height);
                }
                else
                {
                    LayoutChildrenForPhonePortrait(x, y, width, height);
                }
            }
            else
            {
                if (width > height)
                {
                    LayoutChildrenForTabletLandscape(x, y, width, height);
                }
                else
                {
                    LayoutChildrenForTabletPortrait(x, y, width, height);
                }
            }
        }

        /// <summary>
        /// Phone and tablet measurements used by the layout routines below; the logo width feeds
        /// the landscape strip width.
        /// </summary>
        internal const double PhoneAppLogoHeight = 100;
        internal const double PhoneAppLogoWidth = 67;
        internal const double PhoneAppIconMargin = 7;

        internal const double PhonePageIconsHeight = 60;
        internal const double PhonePageMenuHeight = 40;

        internal const double TabletAppLogoHeight = 120;
        internal const double TabletAppLogoWidth = 80;
        internal const double TabletAppIconMargin = 10;

        internal const double TabletPageIconsHeight = 70;
        internal const double TabletPageMenuHeight = 50;

        void LayoutChildrenForPhonePortrait(double x, double y, double width, double height)
        {
            // Both arguments are the logo height, giving a bottom strip 100 tall. For a 360x640
            // area, the page takes 360x540, the menu band sits at 540-580 and the icons at
            // 580-640.
            var appIconMaxSize = Math.Max(PhoneAppLogoHeight, PhoneAppLogoHeight);
            var subW = width;
            var subH = height - appIconMaxSize;
            var menuStartX = 7;

            // Icons are inset 7 from the left and fill the bottom 60 of the strip.
            Layout.LayoutChildIntoBoundingRegion(pageIconsLayout, new Rectangle(x + menuStartX, y + height - PhonePageIconsHeight, width - menuStartX, PhonePageIconsHeight));
            Layout.LayoutChildIntoBoundingRegion(pageMenuLayoutBG, new Rectangle(x, y + height - appIconMaxSize, width, PhonePageMenuHeight));

            if (currentPageLayout != null)
                Layout.LayoutChildIntoBoundingRegion(currentPageLayout.PageMenu, new Rectangle(menuStartX, y + height - appIconMaxSize, width - menuStartX, PhonePageMenuHeight));

            if (currentPageLayout != null)
            {
                // Only the current page is placed; hidden pages keep whatever bounds they last
                // had.
                Layout.LayoutChildIntoBoundingRegion(currentPageLayout as View,
                             new Rectangle(x, y, subW, subH));

                // The page is told the exact area it was given, after it has been positioned.
                currentPageLayout.UpdateLayoutComplete(new Size(subW, subH));
            }
        }

        void LayoutChildrenForPhoneLandscape(double x, double y, double width, double height)
        {
            // The left strip is max(67, 100) = 100 wide. On 640x360 the icons take the first 60
            // columns, the menu band the next 40, and the page 540x360 from x 100.
            var appIconMaxSize = Math.Max(PhoneAppLogoWidth, PhoneAppLogoHeight);
            var subW = width - appIconMaxSize;
            var subH = height;
            var menuStartX = 7;

            Layout.LayoutChildIntoBoundingRegion(pageIconsLayout, new Rectangle(x, y + menuStartX, PhonePageIconsHeight, height - menuStartX));
            // The menu band sits at the right edge of the strip: 100 - 40 = 60.
            Layout.LayoutChildIntoBoundingRegion(pageMenuLayoutBG, new Rectangle(x + (appIconMaxSize - PhonePageMenuHeight), y, PhonePageMenuHeight, height));

            if (currentPageLayout != null)
                Layout.LayoutChildIntoBoundingRegion(currentPageLayout.PageMenu, new Rectangle(appIconMaxSize - PhonePageMenuHeight, y + 7, PhonePageMenuHeight, height - 7));

            if (currentPageLayout != null)
            {
                Layout.LayoutChildIntoBoundingRegion(currentPageLayout as View,
                             new Rectangle(x + appIconMaxSize, y, subW, subH));

                currentPageLayout.UpdateLayoutComplete(new Size(subW, subH));
            }
        }

        void LayoutChildrenForTabletPortrait(double x, double y, double width, double height)
        {

            // Both arguments are the tablet logo height, giving a 120-tall header. The logo fills
            // 80x120 at the origin, the icons a 70-tall row from x 90, and the menu band rows
            // 70-120.
            var appIconMaxSize = Math.Max(TabletAppLogoHeight, TabletAppLogoHeight);
            var subW = width ;
            // On 768x1024 the page gets 768x904 starting at y 120.
            var subH = height - appIconMaxSize;

            var menuStartX = 90;
            Layout.LayoutChildIntoBoundingRegion(applicationIconImage, new Rectangle(0, 0, TabletAppLogoWidth, TabletAppLogoHeight));
            Layout.LayoutChildIntoBoundingRegion(pageIconsLayout, new Rectangle(menuStartX, 0, width - menuStartX, TabletPageIconsHeight));

            Layout.LayoutChildIntoBoundingRegion(pageMenuLayoutBG, new Rectangle(0, appIconMaxSize - TabletPageMenuHeight, width, TabletPageMenuHeight));

            if (currentPageLayout != null)
                Layout.LayoutChildIntoBoundingRegion(currentPageLayout.PageMenu, new Rectangle(menuStartX, appIconMaxSize - TabletPageMenuHeight, width - menuStartX, TabletPageMenuHeight));

            if (currentPageLayout != null)
            {
                // Positions here are absolute from 0, ignoring the x and y offsets passed in.
                Layout.LayoutChildIntoBoundingRegion(currentPageLayout as View,
                             new Rectangle(0, appIconMaxSize, subW, subH));
                          
                currentPageLayout.UpdateLayoutComplete(new Size(subW, subH));
            }
        }

        /// <summary>
        /// Tablets use the portrait arrangement in both orientations.
        /// </summary>
        void LayoutChildrenForTabletLandscape(double x, double y, double width, double height)
        {
            LayoutChildrenForTabletPortrait(x, y, width, height);
        }




        /// <summary>
        /// Tints a layout and its nested layouts with one colour per depth, starting from this
        /// layout when none is given. It stops after as many levels as debugColors holds.
        /// </summary>
        void SetVisualDebug(Layout layout = null, int level = 0)
        {
            if (!EnableDebugLayouts) return;
            if (layout == null) layout = this;
            if (level >= debugColors.Length) return;

            // The colour is chosen before level is incremented, so children use the next entry.
            layout.BackgroundColor = debugColors[level++];

            PropertyInfo childrenPropInfo = null;

            try 
            {
                // Finds any Children property by reflection, so both Layout<T> types and other
                // layouts can be walked. A failed lookup is swallowed and the recursion stops at
                // this level.
                childrenPropInfo = layout.GetType().GetRuntimeProperty("Children");
            }
            catch
            {

            }

            if(childrenPropInfo!=null)
            {
                // Only children that are themselves Layout are visited, each one level deeper.
                foreach (var child in ((IEnumerable<View>)childrenPropInfo.GetValue(layout)).OfType<Layout>())
                    if (child != null)
                        SetVisualDebug(child, level);
            }

        }

        /// <summary>
        /// Walks the base type chain, excluding the starting type, and returns true once any base
        /// is a constructed Layout&lt;T&gt;.
        /// </summary>
        bool HasGenericLayoutBase(TypeInfo type)
        {
            while (type.BaseType != null)
            {
                type = type.BaseType.GetTypeInfo();
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Layout<>))
                    return true;
            }
            return false;
        }
        #endregion
    }


}
