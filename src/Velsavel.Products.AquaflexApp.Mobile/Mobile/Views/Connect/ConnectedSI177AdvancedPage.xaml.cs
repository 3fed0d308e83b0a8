/*
 * Builds the advanced settings of a connected SI177 logger in code and appends them to
 * settingsLayout in order: two calibration pickers, an analog sensor-type picker with its
 * multiplier entry, then a digital sensor-type picker with its multiplier entry. Each control
 * binds two-way to a path under Logger on the view model. The user-edit handlers set
 * HaveSettingsChanged. The sensor-type handlers show or hide the multiplier entries, and the
 * digital one also writes a preset multiplier into the logger configuration.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Velsavel.Data;

using System.Timers;
using Xamarin.Velsavel;
using Velsavel.Products.SI177;
using Velsavel.Products.AquaflexApp.Mobile.Controls;
using Velsavel.Products.AquaflexApp.Mobile.ViewModels;

namespace Velsavel.Products.AquaflexApp.Mobile.Views.Connect
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ConnectedSI177AdvancedPage : ContentPage
	{
		/// <summary>
		/// The same object as BindingContext; the change handlers read Logger and
		/// HaveSettingsChanged from it at event time.
		/// </summary>
		private ConnectedSI177AdvancedViewModel _model;

		public ConnectedSI177AdvancedPage (ConnectedSI177AdvancedViewModel model)
		{
			InitializeComponent ();

			NavigationPage.SetHasNavigationBar (this, false);

			// Controls are built before BindingContext is assigned, so their bindings resolve once
			// the model is set on the next line.
			AddAvancedControls ();

			BindingContext = _model = model;
		}

		void AddAvancedControls()
		{
			var af1 = new LabelledSettingPicker {
				Title = L10n.Localize ("Connect_SettingAdvancedAf1Cal"),
				Description = "",
				ItemsSource = SI177LoggerOptions.AquaflexCalibrations.Keys,

			};

			// The converter is built from the same dictionary whose keys fill the picker, so it
			// translates between the stored soiltype and the picker selection.
			af1.SetBinding (LabelledSettingPicker.SelectedIndexProperty,
				new Binding(
					path: "Logger.Aquaflex1Configuration.soiltype",
					mode: BindingMode.TwoWay,
					converter: new DictionaryValueToKeyConverter<string, int>(SI177LoggerOptions.AquaflexCalibrations)));

			af1.SelectedItemChanged += (s, e) => {
				_model.HaveSettingsChanged = true;
			};
			settingsLayout.Children.Add (af1);

			var af2 = new LabelledSettingPicker {
				Title = L10n.Localize ("Connect_SettingAdvancedAf2Cal"),
				Description = "",
				ItemsSource = SI177LoggerOptions.AquaflexCalibrations.Keys,

			};

			af2.SetBinding (LabelledSettingPicker.SelectedIndexProperty,
				new Binding(
					path: "Logger.Aquaflex2Configuration.soiltype",
					mode: BindingMode.TwoWay,
					converter: new DictionaryValueToKeyConverter<string, int>(SI177LoggerOptions.AquaflexCalibrations)));

			af2.SelectedItemChanged += (s, e) => {
				_model.HaveSettingsChanged = true;
			};
			settingsLayout.Children.Add (af2);

			var analogConvertedMultiplierEntry = AppHelpers.MakeLabelEntryBinded (
				title: L10n.Localize ("Connect_SettingAdvancedAnalogMul"),
				binding: new Binding ("Logger.AnalogConfiguration.ConvertedValueMultiplier", BindingMode.TwoWay),
				textChanged: (s, e) => {
					_model.HaveSettingsChanged = true;
				},
				keyboard: Keyboard.Numeric);
			// Starts hidden; the analog type handler shows it for type indexes 2 and above.
			analogConvertedMultiplierEntry.IsVisible = false;
			settingsLayout.Children.Add(
				AppHelpers.MakeSettingPickerItem(
					label:  L10n.Localize ("Connect_SettingAdvancedAnalogType"),
					description: "",
					items: SI177LoggerOptions.AnalogSensorType.Keys,
					itemTextBinding: new Binding(
						path: "Logger.AnalogConfiguration.SensorType",
						mode: BindingMode.TwoWay,
						converter: new DictionaryValueToKeyConverter<string, ble_af_analogconfig_t.ble_af_airtempconfig_t_SensorType>(SI177LoggerOptions.AnalogSensorType)),
					onclick: (s, e) => {
						var picker = s as Picker;
						var logger = _model.Logger;
						if (logger != null) {
							// Indexes 0 and 1 hide the multiplier; any later index shows it, e.g.
							// index 2 makes the entry visible.
							if ( picker.SelectedIndex < 2 ) {
								analogConvertedMultiplierEntry.IsVisible = false;
							} else {
								analogConvertedMultiplierEntry.IsVisible = true;
							}
							// Re-raises the change for the multiplier path so the entry picks up
							// the current value when it appears.
							logger.Notify( "AnalogConfiguration.ConvertedValueMultiplier");
						}
						// Set even when Logger is null, so choosing a type always marks the
						// settings as changed.
						_model.HaveSettingsChanged = true;
					}, 
					pickerWidth: 150));

			settingsLayout.Children.Add (analogConvertedMultiplierEntry);

			var digitalMuliplierEntry = AppHelpers.MakeLabelEntryBinded (
				title: L10n.Localize ("Connect_SettingAdvancedDigitalMul"),
				binding: new Binding ("Logger.DigitalConfiguration.ConvertedValueMultiplier", BindingMode.TwoWay),
				textChanged: (s, e) => {
					_model.HaveSettingsChanged = true;;
				},
				keyboard: Keyboard.Numeric);
			// Starts hidden; the digital type handler shows it only for indexes 7 and beyond.
			digitalMuliplierEntry.IsVisible = false;

			var digitalTypeItem = AppHelpers.MakeSettingPickerItem (
				label:  L10n.Localize ("Connect_SettingAdvancedDigitalType"),
				description: "",
				items: SI177LoggerOptions.DigitalSensorType.Keys,
				itemTextBinding: new Binding (
					path: "Logger.DigitalConfiguration.SensorType",
					mode: BindingMode.TwoWay,
					converter: new DictionaryValueToKeyConverter<string, ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType>(SI177LoggerOptions.DigitalSensorType)),
				onclick: (s, e) => {
					var picker = s as Picker;
					var logger = _model.Logger;
					if (logger != null) {
						// Indexes 0 to 6 get a preset multiplier below, so the entry stays hidden;
						// from index 7 onward the value is left for the user to type.
						if ( picker.SelectedIndex < 7 ) {
							digitalMuliplierEntry.IsVisible = false;
						} else {
							digitalMuliplierEntry.IsVisible = true;
						}
						// Each preset index writes a fixed multiplier, e.g. index 4 sets 0.001 and
						// index 5 sets 0.000254; index 7 or higher leaves the current value
						// untouched.
						if (picker.SelectedIndex == 0)
							logger.DigitalConfiguration.ConvertedValueMultiplier = 0;
						if (picker.SelectedIndex == 1)
							logger.DigitalConfiguration.ConvertedValueMultiplier = 0.0002;
						if (picker.SelectedIndex == 2)
							logger.DigitalConfiguration.ConvertedValueMultiplier = 0.0003;
						if (picker.SelectedIndex == 3)
							logger.DigitalConfiguration.ConvertedValueMultiplier = 0.0005;
						if (picker.SelectedIndex == 4)
							logger.DigitalConfiguration.ConvertedValueMultiplier = 0.001;
						if (picker.SelectedIndex == 5)
							logger.DigitalConfiguration.ConvertedValueMultiplier = 0.000254;
						if (picker.SelectedIndex == 6)
							logger.DigitalConfiguration.ConvertedValueMultiplier = 0.000508;

						logger.Notify("DigitalConfiguration.ConvertedValueMultiplier");
					}
					_model.HaveSettingsChanged = true;
				}, 
				pickerWidth: 150, 
				pickerBindingChanged: (s,e) => {
					// Runs when the binding updates and maps the stored multiplier back to a
					// picker index, the reverse of the table in onclick. A value matching no
					// preset leaves the selection unchanged. Unlike onclick, this path does not
					// set HaveSettingsChanged.
					var picker = s as Picker;
					var logger = _model.Logger;
					if (logger != null) {
						if (logger.DigitalConfiguration.ConvertedValueMultiplier == 0) {
							picker.SelectedIndex = 0;
						}
						if (logger.DigitalConfiguration.ConvertedValueMultiplier == 0.0002) {
							picker.SelectedIndex = 1;
						}
						// Only 0.0003 is compared within a tolerance of 0.00001; every other
						// preset needs an exact match.
						if (Math.Abs(logger.DigitalConfiguration.ConvertedValueMultiplier - 0.0003) <= 0.00001) {
							picker.SelectedIndex = 2;
						}
						if (logger.DigitalConfiguration.ConvertedValueMultiplier == 0.0005) {
							picker.SelectedIndex = 3;
						}
						if (logger.DigitalConfiguration.ConvertedValueMultiplier == 0.001) {
							picker.SelectedIndex = 4;
						}
						if (logger.DigitalConfiguration.ConvertedValueMultiplier == 0.000254) {
							picker.SelectedIndex = 5;
						}
						if (logger.DigitalConfiguration.ConvertedValueMultiplier == 0.000508) {
							picker.SelectedIndex = 6;
						}
						// Raises the multiplier change again so the entry reflects the value that
						// was read.
						logger.Notify("DigitalConfiguration.ConvertedValueMultiplier");
					}
				});

			settingsLayout.Children.Add (digitalTypeItem);

			// Added after its picker, so the multiplier entry sits directly beneath the digital
			// type in the layout.
			settingsLayout.Children.Add (digitalMuliplierEntry);
		}
	}
}
