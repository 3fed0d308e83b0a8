/*
 * Checks two XAML-based app views after the app runner starts. A labelled setting value must show
 * its title and value as child labels and keep them bound. The setting button helper must show the
 * Name of whatever profile becomes its binding context.
 */
using System.Linq;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp;
using Velsavel.Products.AquaflexApp.Mobile.Controls;
using Xamarin.Forms;
using Xamarin.Velsavel.Controls;
using Xunit;

namespace Velsavel.Tests.App
{
    [Collection("App")]
    public class XamlTests
    {
        [Fact]
        public void XamlViewHasItsNamedFieldsAndLiveBindings()
        {
            AppRunner.Start();
            var view = new LabelledSettingValue { Title = "Battery", ValueText = "3.9 V" };
            // The labels are gathered once, before ValueText changes, so the later check passes
            // only if a label already in this list has its Text updated.
            var labels = view.FindChildren<Label>().ToList();

            Assert.Contains(labels, q => q.Text == "Battery");
            view.ValueText = "3.7 V";
            Assert.Contains(labels, q => q.Text == "3.7 V");
        }

        [Fact]
        public void SettingButtonShowsItsBoundTitle()
        {
            AppRunner.Start();
            var view = AppHelpers.MakeSettingButtonItemBindTitle("Name", "Rename the sensor", new Button { Text = "Edit" }, (s, e) => { });
            view.BindingContext = new SensorProfile { Name = "Paddock" };

            Assert.Contains(view.FindChildren<Label>(), q => q.Text == "Paddock");
        }
    }
}
