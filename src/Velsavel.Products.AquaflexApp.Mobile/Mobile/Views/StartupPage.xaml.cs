/*
 * Code-behind for the XAML-compiled startup page; its constructor only loads the markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Velsavel.Products.AquaflexApp.Mobile.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class StartupPage : ContentPage
	{
		public StartupPage()
		{
			InitializeComponent();
		}
	}
}
