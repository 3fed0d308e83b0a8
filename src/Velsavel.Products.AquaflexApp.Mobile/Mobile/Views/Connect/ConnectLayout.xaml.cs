/*
 * Code-behind for a page that gives its base a localized connect title and an embedded icon, then
 * forwards a tap on a device-list row to the view model's tapped command.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Velsavel.Products.AquaflexApp.Mobile.ViewModels.Connect;
using Xamarin.Velsavel.Controls;

namespace Velsavel.Products.AquaflexApp.Mobile.Views.Connect
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class ConnectLayout : PageLayout
    {
        public ConnectLayout () : base(
            L10n.Localize ("Title_Connect"),
            AppHelpers.GetImageSource ("Velsavel.Products.AquaflexApp.Images.connecticon128.png"))
        {
            InitializeComponent ();         
        }

        void connectedDeviceList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // The item is captured first because the next step clears the list's selection.
            var connectedDevice = e.SelectedItem;
            var viewModel = BindingContext as ConnectLayoutViewModel;
            // Clearing the selection lets the same row be tapped again. This raises this handler
            // once more with a null item, which the null check below ignores.
            connectedDeviceList.SelectedItem = null;
            if (connectedDevice != null && viewModel != null && viewModel.ConnectableDeviceItemTappedCommand.CanExecute(connectedDevice)) 
            {
                viewModel.ConnectableDeviceItemTappedCommand.Execute(connectedDevice);
            }
        }
    }
}
