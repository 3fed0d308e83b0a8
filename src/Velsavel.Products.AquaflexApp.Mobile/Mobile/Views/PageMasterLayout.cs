/*
 * Builds the main master layout. It creates the charts, connect, settings and help pages, passes
 * them to AddPage in that order, and then shows the charts page first.
 */
using Velsavel.Products.AquaflexApp.Models;
using Velsavel.Products.AquaflexApp.Mobile.ViewModels.Connect;
using Velsavel.Products.AquaflexApp.Mobile.Views.Connect;
using Velsavel.Products.AquaflexApp.Views;
using Xamarin.Forms;
using Xamarin.Velsavel.Controls;

namespace Velsavel.Products.AquaflexApp.Mobile.Views
{
	public class MainPageMasterLayout : PageMasterLayout
	{
		public ChartsPageLayout ChartsPage { get; private set; }
		public SettingsPageLayout SettingsPage { get; private set; }
		public HelpPageLayout HelpPage { get; private set; }

		public MainPageMasterLayout()
			: base()
		{
			ChartsPage = new ChartsPageLayout();
			// The settings page's model wraps the app-wide VelsavelApp.Settings.
			SettingsPage = new SettingsPageLayout() { Model = new AppSettingsModel(VelsavelApp.Settings) };
			HelpPage = new HelpPageLayout();

			AddPage(ChartsPage);
			// Unlike the other pages, the connect page gets its own view model and is not kept in
			// a property.
			AddPage(new ConnectLayout() { BindingContext = new ConnectLayoutViewModel() });
			AddPage(SettingsPage);
			AddPage(HelpPage);

			ShowPage(ChartsPage);
		}
	}
}
