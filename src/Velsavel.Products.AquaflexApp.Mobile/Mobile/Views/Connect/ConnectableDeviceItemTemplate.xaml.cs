/*
 * Code-behind for a Xamarin.Forms content view whose layout comes from XAML compiled at build
 * time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Velsavel.Products.AquaflexApp.Mobile.Views.Converters;

namespace Velsavel.Products.AquaflexApp.Mobile.Views.Connect
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ConnectableDeviceItemTemplate : ContentView
	{
		public ConnectableDeviceItemTemplate ()
		{
			// Builds the XAML-declared elements; named elements stay null until this runs.
			InitializeComponent ();
		}
	}
}
