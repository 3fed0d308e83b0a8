// Stand-in for Xamarin.Forms' Application, Page, ContentPage, NavigationPage and INavigation (page stack and
// modal stack); DisplayAlert waits for the text screen's `answer` command.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    /// <summary>
    /// Imitates the Xamarin.Forms application, page and navigation classes. Setting MainPage or a
    /// page's Content, and each push or pop of a page or modal, calls
    /// TextScreen.ShownPageMayHaveChanged. Alerts and action sheets go to TextScreen rather than to
    /// a native dialog.
    /// </summary>
    public class Application : Element
    {
        static Application current;
        Page mainPage;
        ResourceDictionary resources;
        /// <summary>
        /// This stub keeps Properties only in memory and starts with an empty dictionary.
        /// Xamarin.Forms loads the values saved by an earlier run into it.
        /// </summary>
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Application()
        {
            current = this;
        }

        public static Application Current
        {
            get { return current; }
            set { current = value; }
        }

        public Page MainPage
        {
            get { return mainPage; }
            set
            {
                if (mainPage == value)
                    return;
                if (mainPage != null)
                    RemoveLogicalChild(mainPage);
                mainPage = value;
                if (mainPage != null)
                    AddLogicalChild(mainPage);
                OnPropertyChanged("MainPage");
                TextScreen.ShownPageMayHaveChanged();
            }
        }

        public ResourceDictionary Resources
        {
            get { return resources ?? (resources = new ResourceDictionary()); }
            set { resources = value; }
        }

        internal override ResourceDictionary OwnResources { get { return resources; } }

        public IDictionary<string, object> Properties { get { return properties; } }

        /// <summary>
        /// This stub returns a completed task and stores nothing, so Properties do not survive a
        /// restart. Xamarin.Forms writes them to the app's storage.
        /// </summary>
        public Task SavePropertiesAsync() { return Task.FromResult(true); }

        protected virtual void OnStart() { }
        protected virtual void OnSleep() { }
        protected virtual void OnResume() { }

        public void SendStart() { OnStart(); }
        public void SendSleep() { OnSleep(); }
        public void SendResume() { OnResume(); }
    }

    public class Page : VisualElement
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create("Title", typeof(string), typeof(Page), null);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create("Padding", typeof(Thickness), typeof(Page), default(Thickness),
            propertyChanged: (b, o, n) => ((Page)b).ForceLayout());
        public static readonly BindableProperty IconProperty = BindableProperty.Create("Icon", typeof(FileImageSource), typeof(Page), null);
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create("IsBusy", typeof(bool), typeof(Page), false);
        public static readonly BindableProperty BackgroundImageProperty = BindableProperty.Create("BackgroundImage", typeof(string), typeof(Page), null);


        public string Title { get { return (string)GetValue(TitleProperty); } set { SetValue(TitleProperty, value); } }
        public Thickness Padding { get { return (Thickness)GetValue(PaddingProperty); } set { SetValue(PaddingProperty, value); } }
        public FileImageSource Icon { get { return (FileImageSource)GetValue(IconProperty); } set { SetValue(IconProperty, value); } }
        public bool IsBusy { get { return (bool)GetValue(IsBusyProperty); } set { SetValue(IsBusyProperty, value); } }
        public string BackgroundImage { get { return (string)GetValue(BackgroundImageProperty); } set { SetValue(BackgroundImageProperty, value); } }

        public event EventHandler Appearing;
        public event EventHandler Disappearing;
        public event EventHandler LayoutChanged;

        public Task DisplayAlert(string title, string message, string cancel)
        {
            return TextScreen.OpenAlert(title, message, null, cancel);
        }

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            return TextScreen.OpenAlert(title, message, accept, cancel);
        }

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            return TextScreen.OpenActionSheet(title, cancel, destruction, buttons);
        }

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }
        protected virtual bool OnBackButtonPressed() { return false; }

        public bool SendBackButtonPressed() { return OnBackButtonPressed(); }

        internal void SendAppearing()
        {
            OnAppearing();
            var handler = Appearing;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        internal void SendDisappearing()
        {
            OnDisappearing();
            var handler = Disappearing;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public void ForceLayout()
        {
            SizeAllocated(Width, Height);
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            UpdateChildrenLayout();
        }

        protected void UpdateChildrenLayout()
        {
            if (!LayoutChildrenWithin(Padding, LayoutChildren))
                return;
            var handler = LayoutChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        internal override void RedoLayout()
        {
            UpdateChildrenLayout();
        }

        protected virtual void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (var child in LogicalChildren.OfType<VisualElement>())
                Layout.LayoutChildIntoBoundingRegion(child, new Rectangle(x, y, width, height));
        }

        internal override void ChildMeasureInvalidated()
        {
            LayoutDirty = true;
            LayoutScheduler.Schedule();
        }
    }

    [ContentProperty("Content")]
    public class ContentPage : Page
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create("Content", typeof(View), typeof(ContentPage), null,
            propertyChanged: (b, o, n) => ((ContentPage)b).ReplaceContent((View)o, (View)n));

        public View Content { get { return (View)GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }

        void ReplaceContent(View old, View value)
        {
            if (old != null)
                RemoveLogicalChild(old);
            if (value != null)
                AddLogicalChild(value);
            ForceLayout();
            TextScreen.ShownPageMayHaveChanged();
        }
    }

    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        IReadOnlyList<Page> ModalStack { get; }
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
        Task PopToRootAsync();
        Task PopToRootAsync(bool animated);
        Task PushModalAsync(Page page);
        Task PushModalAsync(Page page, bool animated);
        Task<Page> PopModalAsync();
        Task<Page> PopModalAsync(bool animated);
        void InsertPageBefore(Page page, Page before);
        void RemovePage(Page page);
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Page page) { Page = page; }
        public Page Page { get; private set; }
    }

    public class NavigationPage : Page
    {
        public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty HasBackButtonProperty = BindableProperty.CreateAttached("HasBackButton", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty BackButtonTitleProperty = BindableProperty.CreateAttached("BackButtonTitle", typeof(string), typeof(NavigationPage), null);
        public static readonly BindableProperty BarBackgroundColorProperty = BindableProperty.Create("BarBackgroundColor", typeof(Color), typeof(NavigationPage), Color.Default);
        public static readonly BindableProperty BarTextColorProperty = BindableProperty.Create("BarTextColor", typeof(Color), typeof(NavigationPage), Color.Default);

        internal readonly List<Page> Stack = new List<Page>();

        public NavigationPage() { }

        public NavigationPage(Page root)
        {
            Push(root);
        }

        public event EventHandler<NavigationEventArgs> Pushed;
        public event EventHandler<NavigationEventArgs> Popped;
        public event EventHandler<NavigationEventArgs> PoppedToRoot;

        public Page CurrentPage { get { return Stack.LastOrDefault(); } }
        public Page RootPage { get { return Stack.FirstOrDefault(); } }
        public Color BarBackgroundColor { get { return (Color)GetValue(BarBackgroundColorProperty); } set { SetValue(BarBackgroundColorProperty, value); } }
        public Color BarTextColor { get { return (Color)GetValue(BarTextColorProperty); } set { SetValue(BarTextColorProperty, value); } }

        public static void SetHasNavigationBar(BindableObject page, bool value) { page.SetValue(HasNavigationBarProperty, value); }
        public static bool GetHasNavigationBar(BindableObject page) { return (bool)page.GetValue(HasNavigationBarProperty); }
        public static void SetHasBackButton(BindableObject page, bool value) { page.SetValue(HasBackButtonProperty, value); }
        public static bool GetHasBackButton(BindableObject page) { return (bool)page.GetValue(HasBackButtonProperty); }
        public static void SetBackButtonTitle(BindableObject page, string value) { page.SetValue(BackButtonTitleProperty, value); }

        internal void Push(Page page)
        {
            var old = CurrentPage;
            Stack.Add(page);
            AddLogicalChild(page);
            if (old != null)
                old.SendDisappearing();
            page.SendAppearing();
            ForceLayout();
            var handler = Pushed;
            if (handler != null)
                handler(this, new NavigationEventArgs(page));
            TextScreen.ShownPageMayHaveChanged();
        }

        internal Page Pop()
        {
            if (Stack.Count <= 1)
                return null;
            var page = CurrentPage;
            Stack.Remove(page);
            page.SendDisappearing();
            RemoveLogicalChild(page);
            CurrentPage.SendAppearing();
            ForceLayout();
            var handler = Popped;
            if (handler != null)
                handler(this, new NavigationEventArgs(page));
            TextScreen.ShownPageMayHaveChanged();
            return page;
        }

        internal void PopToRoot()
        {
            while (Stack.Count > 1)
                Pop();
            var handler = PoppedToRoot;
            if (handler != null)
                handler(this, new NavigationEventArgs(RootPage));
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            var page = CurrentPage;
            if (page != null)
                Layout.LayoutChildIntoBoundingRegion(page, new Rectangle(x, y, width, height));
        }

        protected override bool OnBackButtonPressed()
        {
            var page = CurrentPage;
            if (page != null && page.SendBackButtonPressed())
                return true;
            if (Stack.Count > 1)
            {
                Pop();
                return true;
            }
            return false;
        }
    }

    // Navigation of a page: the NavigationPage around it for the page stack; the application-wide modal stack.
    sealed class NavigationImpl : INavigation
    {
        internal static readonly List<Page> Modals = new List<Page>();
        readonly Element owner;

        NavigationImpl(Element owner) { this.owner = owner; }

        internal static INavigation For(Element e) { return new NavigationImpl(e); }

        NavigationPage NavPage
        {
            get
            {
                for (var e = owner; e != null; e = e.Parent)
                {
                    var np = e as NavigationPage;
                    if (np != null)
                        return np;
                }
                var app = Application.Current;
                var top = Modals.LastOrDefault() ?? (app == null ? null : app.MainPage);
                return top as NavigationPage;
            }
        }

        NavigationPage RequireNavPage()
        {
            var np = NavPage;
            if (np == null)
                throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
            return np;
        }

        public IReadOnlyList<Page> NavigationStack { get { var np = NavPage; return np == null ? new List<Page>() : np.Stack.ToList(); } }
        public IReadOnlyList<Page> ModalStack { get { return Modals.ToList(); } }

        public Task PushAsync(Page page) { return PushAsync(page, true); }
        /// <summary>
        /// The animated flag is ignored. The push runs synchronously and the task is already
        /// complete when it is returned. In Xamarin.Forms the platform may animate the transition
        /// and finish the task later.
        /// </summary>
        public Task PushAsync(Page page, bool animated) { RequireNavPage().Push(page); return Task.FromResult(true); }
        public Task<Page> PopAsync() { return PopAsync(true); }
        /// <summary>
        /// The animated flag is ignored, and the popped page, or null when only the root is left,
        /// is returned in an already completed task.
        /// </summary>
        public Task<Page> PopAsync(bool animated) { return Task.FromResult(RequireNavPage().Pop()); }
        public Task PopToRootAsync() { return PopToRootAsync(true); }
        public Task PopToRootAsync(bool animated) { RequireNavPage().PopToRoot(); return Task.FromResult(true); }

        public Task PushModalAsync(Page page) { return PushModalAsync(page, true); }

        /// <summary>
        /// The animated flag is ignored and no native modal presentation happens. The page joins a
        /// static list shared by every NavigationImpl, and its parent is set to
        /// Application.Current.
        /// </summary>
        public Task PushModalAsync(Page page, bool animated)
        {
            Modals.Add(page);
            page.Parent = Application.Current;
            page.SendAppearing();
            TextScreen.ShownPageMayHaveChanged();
            return Task.FromResult(true);
        }

        public Task<Page> PopModalAsync() { return PopModalAsync(true); }

        public Task<Page> PopModalAsync(bool animated)
        {
            var page = Modals.LastOrDefault();
            if (page != null)
            {
                Modals.Remove(page);
                page.SendDisappearing();
                page.Parent = null;
                TextScreen.ShownPageMayHaveChanged();
            }
            return Task.FromResult(page);
        }

        public void InsertPageBefore(Page page, Page before)
        {
            var np = RequireNavPage();
            np.Stack.Insert(np.Stack.IndexOf(before), page);
            page.Parent = np;
        }

        public void RemovePage(Page page)
        {
            var np = RequireNavPage();
            np.Stack.Remove(page);
            page.Parent = null;
        }
    }
}
