/*
 * Shows a startup page bound to this instance, so the page can follow the loading flag and loading
 * text through change notifications. InitDatabaseAndContinueLoadingAsync then checks the given
 * database, initializes VelsavelApp with it, and replaces MainPage on the main thread with a
 * navigation page around the main layout. Any failure is written to debug output and shown in the
 * loading text.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Velsavel.Controls;
using Velsavel.Products.AquaflexApp.Database;
using Velsavel.Products.AquaflexApp.Mobile.Views;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]

namespace Velsavel.Products.AquaflexApp
{
    public partial class App : Application
    {
        public const string XamarinInsightsKey = "YOUR_XAMARIN_INSIGHTS_KEY";

        private bool _dbIsLoading;

        public bool IsDbLoading
        {
            get { return _dbIsLoading; }
            // Raising the notification lets the startup page, whose binding context is this
            // instance, update its loading state.
            set { _dbIsLoading = value; OnPropertyChanged("IsDbLoading"); }
        }

        private string _dbLoadingText;

        public string DbLoadingText
        {
            get { return _dbLoadingText; }
            set { _dbLoadingText = value; OnPropertyChanged("DbLoadingText"); }
        }

        public App()
        {
            _dbLoadingText = "";

            try
            {
                InitializeComponent();

                MainPage = new StartupPage
                {
                    BindingContext = this,
                };
            }
            catch (Exception exception)
            {
                // Constructor failures are only logged, so MainPage may be left unset.
                Debug.WriteException(exception);
            }
        }

        public async Task InitDatabaseAndContinueLoadingAsync(MobileDatabase cyvevoDatabase)
        {
            IsDbLoading = true;

            try
            {
                DbLoadingText = string.Format("{0}\r\n", L10n.Localize("Settings_DatabaseMaintenanceMessage"));
                
                await cyvevoDatabase.CheckDatabaseAsync(allowUpgrade: true);
                // Appended rather than assigned, so the maintenance message stays above it.
                DbLoadingText += string.Format("All Done\r\n");

                VelsavelApp.Init("", cyvevoDatabase);
                VelsavelApp.OnAppStart();

                // MainPage is replaced on the main thread because it changes the visible UI.
                await AsyncHelpers.BeginInvokeOnMainThreadAsync(() =>
                {
                    var page = new MasterLayoutContentPage
                    {
                        Content = new MainPageMasterLayout(),
                    };

                    NavigationPage.SetHasNavigationBar(page, false);

                    // Embed our nav menu from MasterLayout in a NavigationPage
                    MainPage = new NavigationPage(page)
                    {
                        BackgroundColor = Color.White,
                    };
                });

                AppHelpers.ApplicationInitComplete(VelsavelApp.Current);
            }
            catch (Exception exception)
            {
                Debug.WriteException(exception);
                // Replaces the progress text, so only the error message stays shown.
                DbLoadingText = "An error occured: " + exception.Message;
            }
            finally
            {
                // Cleared after both success and failure, so the loading state always ends.
                IsDbLoading = false;
            }
        }
    }
}
