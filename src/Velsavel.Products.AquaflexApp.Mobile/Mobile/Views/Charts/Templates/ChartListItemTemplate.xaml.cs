/*
 * Code-behind for a chart list item view, which loads its compiled XAML layout on construction.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Velsavel.Products.AquaflexApp.Mobile.Views.Charts.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChartListItemTemplate : ContentView
    {
        public ChartListItemTemplate()
        {
            InitializeComponent();
        }
    }
}
