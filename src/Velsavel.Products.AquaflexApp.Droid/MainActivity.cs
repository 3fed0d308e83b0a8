/*
 * Launcher activity. It registers the Android implementations of the shared services, loads the
 * Forms app, then opens the SQLite database in the app's files folder and passes it to the app.
 * The navigation service is registered last.
 */
using System.IO;

using Android.App;
using Android.OS;
using Velsavel.Data;
using Velsavel.Data.SQLiteNet;
using Velsavel.Products.AquaflexApp.Database;
using Velsavel.Products.AquaflexApp.Mobile.Services;
using Xamarin.Forms;

namespace Velsavel.Products.AquaflexApp.Droid
{
	[Activity(Label = "Aquaflex", MainLauncher = true)]
	public class MainActivity : AppBaseActivity
	{
		protected override async void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			// Forms.Init runs before any Forms type is used or the App is created.
			Forms.Init(this, bundle);

			DependencyService.Register<IConnectableDeviceManager, AndroidConnectableDeviceManager>();
			DependencyService.Register<IVelsavelIO, VelsavelIO_Android>();
			DependencyService.Register<IErrorReporting, ErrorReporting_Android>();
			DependencyService.Register<ILocale, Locale_Android>();
			DependencyService.Register<IBaseUrl, BaseUrl_Android>();
			DependencyService.Register<IToastService, ToastService_Android>();
			// Registered as a ready-made instance because the mail service needs this activity,
			// which a type-only registration could not supply.
			DependencyService.RegisterSingleton<ISendMailService>(new SendMailService_Android(this));

			var app = new App();
			LoadApplication(app);

			SQLiteInit.Init();
			var databasePath = Path.Combine(Android.App.Application.Context.FilesDir.AbsolutePath, "aquaflex.db3");
			// Because OnCreate is async void, it returns to Android at this await and the rest
			// runs once the database load completes.
			await app.InitDatabaseAndContinueLoadingAsync(new MobileDatabase(new SQLiteDbManager(databasePath), doCheck: false));

			// Runs only after the database step, and reads app.MainPage as it stands at that
			// point.
			DependencyService.RegisterSingleton(app.MainPage.Navigation);
		}
	}
}
