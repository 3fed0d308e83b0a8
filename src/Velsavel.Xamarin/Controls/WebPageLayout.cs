using System;
using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
    /// <summary>
    /// Web view page layout with its own page menu and icon.
    /// </summary>
    public class WebPageLayout : WebView, IPageLayout, IVelsavelView
    {
        #region Fields

        // Selected Page Icon
        private ImageSource pageIconSource;

		// Page menu
		private PageMenuLayout pageMenu;

        // Top Level Page containing this Page
        private Page topLevelPage;

        #endregion // Fields

        #region Properties

        /// <summary>
        /// Page Icon
        /// </summary>
        public ImageSource PageIconSource
        {
            get
            {
                return this.pageIconSource;
            }
            private set
            {
                this.pageIconSource = value;
            }
        }

        /// <summary>
        /// Page Menu for the product
        /// </summary>
        public PageMenuLayout PageMenu
        {
            get
            {
                return this.pageMenu;
            }
            private set
            {
                this.pageMenu = value;
            }
        }

        public string Title
        {
            get
            {
                // Title has no storage of its own. It is always the page menu's title.
                return this.pageMenu.Title;
            }
            private set
            {
                this.pageMenu.Title = value;
            }
        }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Webview constructor for the top-level screen layout.
        /// </summary>
        /// <param name="title">Page Title</param>
        /// <param name="iconSource">Page Icon</param>
        public WebPageLayout(string title, ImageSource iconSource)
        {
            // The view fills its container both horizontally and vertically.
            this.HorizontalOptions = LayoutOptions.Fill;
            this.VerticalOptions = LayoutOptions.Fill;
            this.BackgroundColor = Color.White;

			// The menu must exist before Title is read or written, because Title reads and writes
			// through to it.
			this.pageMenu = new PageMenuLayout(title);
            this.pageIconSource = iconSource;

            // This runs from the constructor, so an OnLoadHtml override runs before a derived
            // constructor body. Overrides must not depend on fields set there. The empty path
            // loads the default markup.
            this.LoadHtml("");
        }

        #endregion // Constructors

        #region Methods

        #region IPageLayout Interface

        /// <summary>
        /// Application/Device initialization has completed. 
        /// </summary>
        public void ApplicationInitComplete()
        {
            // Interface calls go to protected virtual hooks. Derived types override the hooks, and
            // callers keep using the interface.
            this.OnApplicationInitComplete();
        }

        /// <summary>
        /// Application/Device has been suspended.
        /// </summary>
        public void ApplicationSuspended()
        {
            this.OnApplicationSuspended();
        }

        /// <summary>
        /// Application/Device has been resumed.
        /// </summary>
        public void ApplicationResumed()
        {
            this.OnApplicationResumed();
        }

        /// <summary>
        /// Application/Device initialization has completed. Do initial UI display if any. Called before Show.
        /// </summary>
        protected virtual void OnApplicationInitComplete()
        {
        }

        /// <summary>
        /// Application/Device has been suspended.
        /// </summary>
        protected virtual void OnApplicationSuspended()
        {
        }

        /// <summary>
        /// Application/Device has been resumed.
        /// </summary>
        protected virtual void OnApplicationResumed()
        {
        }

        /// <summary>
        /// Load the html for the page. Must be overridden because PCL has no access to native resources.
        /// </summary>
        /// <param name="path"></param>
        public virtual string OnLoadHtml(string path)
        {
            // The default is an empty document, so the view shows a blank page until overridden.
            return "<html></html>";
        }

        private void LoadHtml(string path)
        {
            HtmlWebViewSource content = new HtmlWebViewSource();
            // The markup comes from the virtual OnLoadHtml, so derived types choose the content
            // for a path.
            content.Html = this.OnLoadHtml(path);
            // A new source object replaces the current one, so each call reloads the whole page.
            this.Source = content;
        }

        /// <summary>
        /// Add a menu item to PageMenu.
        /// </summary>
        /// <param name="title"></param>
        /// <param name="imageSource"></param>
        /// <param name="isActive"></param>
        /// <param name="tapped"></param>
        /// <returns></returns>
        protected PageMenuLayoutItem AddMenuItem(string title, ImageSource imageSource, bool isActive, Action<PageMenuLayoutItem> tapped)
        {
            // Items go into the page menu created in the constructor. That menu is the one exposed
            // as PageMenu.
            return this.pageMenu.AddMenuItem(title, imageSource, isActive, tapped);
        }

        #endregion // IPageLayout Interface

        #region IVelsavelPageLayout Interface

        /// <summary>
        /// Update the layout of the page.
        /// </summary>
        public void UpdateLayout()
        {
            // The public entry point stays fixed while derived types override OnUpdateLayout.
            this.OnUpdateLayout();
        }

        /// <summary>
        /// Update the size of the view after laying out its children 
        /// </summary>
        /// <param name="size"></param>
        public virtual void UpdateLayoutComplete(Size size) 
        {
            // Adjust the size of the web page layout
            if (this.HeightRequest != size.Height) 
            {
                // The laid-out size becomes the size request in each direction. A dimension is
                // written only when it differs from the current request.
                this.HeightRequest = size.Height;
            }

            if (this.WidthRequest != size.Width) 
            {
                this.WidthRequest = size.Width;
            }
        }


        #endregion // IVelsavelPageLayout Interface

        /// <summary>
        /// Called when a page view has been shown.
        /// </summary>
        /// <param name="view">View that has been shown.</param>
        public virtual void OnViewShown(View view)
        {
        }

        /// <summary>
        /// Called when the page is shown.
        /// </summary>
        public virtual void OnShow()
        {
            // This can be used by derived classes to do 'on show' activities
        }

        /// <summary>
        /// Called when the page is hidden.
        /// </summary>
        public virtual void OnHide()
        {
            // This can be used by derived classes to do 'on hide' activities        
        }

        /// <summary>
        /// Called when the page menu item tied to this page is tapped.
        /// </summary>
        public virtual void OnIconTapped()
        {
            // This can be used by derived classes to do 'on menu select' activities
        }

        /// <summary>
        /// Called when the page menu item tied to this page is tapped while the page is active.
        /// </summary>
        public virtual void OnIconTappedWhenActive()
        {
            // This can be used by derived classes to do 'on menu select' activities
        }

        /// <summary>
        /// Allows derived types to provide back button handling support
        /// </summary>
        public virtual void OnBackButtonPressed()
        {
            // This can be used by derived classes to do 'on back button' activities        
        }

        /// <summary>
        /// Allows derived types to provide update layout support
        /// </summary>
        public virtual void OnUpdateLayout()
        {
            // This can be used by derived classes to do 'on update layout' activities        
        }
            
        /// <summary>
        /// Allows derived types to react to screen rotation
        /// </summary>
        /// <param name="newState">New State</param>
        public virtual void OnScreenRotate(ViewOrientation newState)
        {
            // This can be used by derived classes to react to screen rotaion      
        }


        /// <summary>
        /// Stores the page containing this view
        /// </summary>
        public void OnPageSet(Page page)
        {
            // Each call replaces any page stored before.
            this.topLevelPage = page;
        }

        #endregion // Methods

        #region Sub-Classes

        #region IPageLayout Interface

        bool IPageLayout.IsVisible
        {
            get
            {
                // The interface property forwards to the IsVisible inherited from the view. Hiding
                // the page through IPageLayout hides this view itself.
                return this.IsVisible;
            }
            set
            {
                this.IsVisible = value;
            }
        }

        #endregion // IPageLayout Interface

        #endregion // Sub-Classes

    }
}
