/*
 * Modal page code-behind that forwards each chart list selection to the bound ChartListViewModel's
 * ChartItemTapped command, clearing the selection first.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Velsavel.Products.AquaflexApp.Mobile.ViewModels.Charts;


namespace Velsavel.Products.AquaflexApp.Mobile.Views.Charts
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ChartListModal : ContentPage
	{
		public ChartListModal ()
		{
			InitializeComponent ();
		}

		private void chartList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			var item = e.SelectedItem;
			var viewModel = this.BindingContext as ChartListViewModel;

			// The item was read beforehand. Clearing re-fires this handler with a null item, which
			// the check below ignores, and lets the same chart be tapped again.
			chartList.SelectedItem = null;
			if (item != null && viewModel != null && viewModel.ChartItemTapped.CanExecute(item))
			{
				viewModel.ChartItemTapped.Execute(item);
			}
		}
	}
}
