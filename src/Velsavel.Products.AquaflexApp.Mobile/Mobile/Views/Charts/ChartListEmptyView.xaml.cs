using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Velsavel.Products.AquaflexApp.Mobile.Views.Charts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChartListEmptyView : ContentView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChartListEmptyView"/> class.
        /// </summary>
        public ChartListEmptyView()
        {
            // Builds the controls declared in the compiled XAML; without this call the view stays
            // empty.
            this.InitializeComponent();
        }
    }
}
