/*
 * Shows a setting's title, value and description as bindable properties that a page can set or
 * bind. The constructor loads the XAML layout and then points each named label's binding context
 * at the control itself, so the labels read these properties.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Velsavel.Products.AquaflexApp.Mobile.Controls
{
    /// <summary>
    /// Control to show setting name, value and description
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LabelledSettingValue : ContentView
    {
        /// <summary>
        /// Title Property
        /// </summary>
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(LabelledSettingValue), default(string));

        /// <summary>
        /// Description Property
        /// </summary>
        public static readonly BindableProperty DescriptionProperty = BindableProperty.Create(nameof(Description), typeof(string), typeof(LabelledSettingValue), default(string));

        /// <summary>
        /// ValueText Property
        /// </summary>
        public static readonly BindableProperty ValueTextProperty = BindableProperty.Create(nameof(ValueText), typeof(string), typeof(LabelledSettingValue), default(string));

        /// <summary>
        /// Title Text
        /// </summary>
        public string Title
        {
            // Reads from the bindable property store, so values set through bindings or styles are
            // returned; null when nothing has been set.
            get { return (string)GetValue(TitleProperty); }
            // SetValue raises property change notifications, which update the bound labels.
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>
        /// Description text
        /// </summary>
        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        /// <summary>
        /// Value text
        /// </summary>
        public string ValueText
        {
            get { return (string)GetValue(ValueTextProperty); }
            set { SetValue(ValueTextProperty, value); }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public LabelledSettingValue()
        {
            // Must run before the next lines, because it creates titleLabel, descriptionLabel and
            // valueLabel.
            InitializeComponent();

            // Setting the context on the labels rather than the control leaves the control's
            // inherited BindingContext alone, so the page's bindings on Title and the other
            // properties still resolve against the page.
            titleLabel.BindingContext = this;
            descriptionLabel.BindingContext = this;
            valueLabel.BindingContext = this;
        }
    }

}
