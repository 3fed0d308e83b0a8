// Stand-in for Xamarin.Forms.Platform.Android (FormsAppCompatActivity, LoadApplication) and
// Xamarin.Forms.Forms.Init, the Android side of Xamarin.Forms. No rendering: the text screen
// (Xamarin.Forms.TextScreen, run by the host) shows the application's pages.
using global::Android.Content;
using global::Android.OS;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        /// <summary>Makes the application the current one; the text screen shows its MainPage.</summary>
        public void LoadApplication(Xamarin.Forms.Application application)
        {
            Xamarin.Forms.Application.Current = application;
        }
    }
}
