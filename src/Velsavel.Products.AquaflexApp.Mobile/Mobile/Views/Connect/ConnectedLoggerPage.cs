/*
 * Builds in code the screen of a connected logger, whose labels, activity indicator and buttons
 * bind by path to a view model set as BindingContext. That view model must expose Logger,
 * IsDownloading and the named commands. The interval picker looks up SetLogIntervalCommand by
 * reflection each time a value is picked. The two subclasses only choose whether the
 * advanced-settings row appears: the SI177 page shows it, the Aquaflex Wi-Fi page does not.
 */
using System;
using Xamarin.Forms;
using Velsavel.Products;
using Velsavel.Products.AquaflexApp.Mobile.Views.Converters;

namespace Velsavel.Products.AquaflexApp.Mobile.Views.Connect
{
	/// <summary>
	/// The screen of a connected logger: its details, and buttons bound to the commands of its view model
	/// </summary>
	public class ConnectedLoggerPage : ContentPage
	{
		/// <summary>
		/// Protected, so the page is always created through one of the subclasses, which fix
		/// hasAdvancedSettings.
		/// </summary>
		protected ConnectedLoggerPage(bool hasAdvancedSettings)
		{
			this.SetBinding(TitleProperty, "Logger.Name");

			var layout = new StackLayout { Padding = 10, Spacing = 5 };
			layout.Children.Add(AppHelpers.MakeAreaHeadingBinded("Logger.Name"));
			layout.Children.Add(AppHelpers.MakeValueItemBinded(L10n.Localize("Connect_InformationSerialNumber"), "Logger.Serial"));
			layout.Children.Add(AppHelpers.MakeValueItemBinded(L10n.Localize("Connect_InformationSoftwareVersion"), "Logger.SoftwareVersion"));
			layout.Children.Add(AppHelpers.MakeValueItemBinded(L10n.Localize("Connect_InformationBatteryVoltage"), "Logger.BatteryVoltage"));
			layout.Children.Add(AppHelpers.MakeValueItemBinded(L10n.Localize("Connect_SettingLoggerTime"), "Logger.TimeInLoggerString"));
			// The interval is shown through a converter and bound one way, so this row never
			// writes back to the logger.
			layout.Children.Add(AppHelpers.MakeValueItemBinded(L10n.Localize("Connect_SettingLoggingInterval"), new Binding("Logger.LoggingInterval", BindingMode.OneWay, LoggingIntervalToTextConverter.Instance)));
			layout.Children.Add(AppHelpers.MakeValueItemBinded(L10n.Localize("Connect_Downloading"), "Logger.LoggerState"));

			var busy = new ActivityIndicator();
			// The spinner turns while the view model's IsDownloading is true.
			busy.SetBinding(ActivityIndicator.IsRunningProperty, "IsDownloading");
			layout.Children.Add(busy);

			layout.Children.Add(MakeCommandItem("Connect_SettingDownload", "Connect_SettingDownloadData", "Label_Download", "DownloadCommand"));
			layout.Children.Add(MakeCommandItem("Connect_SettingSensorTime", "Connect_SettingSetTime", "Label_SetTime", "SetTimeCommand"));

			var intervals = new Picker { WidthRequest = AppHelpers.ButtonInlineMinWidth };
			// The picker holds the option strings themselves, and the chosen string becomes the
			// command parameter.
			foreach (var interval in ConnectableLoggerOptions.LogIntervals)
			{
				intervals.Items.Add(interval);
			}
			intervals.SelectedIndexChanged += (s, e) => {
				var model = BindingContext;
				// SelectedIndex is -1 when nothing is picked, and the context may be unset; both
				// cases do nothing.
				if (intervals.SelectedIndex >= 0 && model != null)
				{
					// Needs a SetLogIntervalCommand property of type Command on the view model. If
					// the property is missing, GetValue is called on null and throws; if it has
					// another type, the cast throws.
					var command = (Command)model.GetType().GetProperty("SetLogIntervalCommand").GetValue(model);
					command.Execute(intervals.Items[intervals.SelectedIndex]);
				}
			};
			layout.Children.Add(new Xamarin.Velsavel.Controls.LabelledControlView(intervals) {
				TitleText = L10n.Localize("Label_ChangeInterval"),
				DescriptionText = L10n.Localize("Connect_SettingLoggingIntervalDescription"),
			});

			// Only subclasses that pass true get the row bound to OpenAdvancedSettingsCommand.
			if (hasAdvancedSettings)
			{
				layout.Children.Add(MakeCommandItem("Connect_SettingAdvanced", "Connect_SettingAdvancedDescription", "Label_Open", "OpenAdvancedSettingsCommand"));
			}
			// The disconnect row has no description, so MakeCommandItem gives it an empty one.
			layout.Children.Add(MakeCommandItem("Label_Disconnect", null, "Label_Disconnect", "DisconnectCommand"));

			Content = new ScrollView { Content = layout };
		}

		/// <summary>
		/// Localizes the title, button text and optional description (empty when the key is null),
		/// and binds the button's Command to the view-model property named by command.
		/// </summary>
		static View MakeCommandItem(string titleKey, string descriptionKey, string buttonKey, string command)
		{
			var button = new Button { Text = L10n.Localize(buttonKey) };
			button.SetBinding(Button.CommandProperty, command);
			return AppHelpers.MakeButtonItem(L10n.Localize(titleKey), descriptionKey != null ? L10n.Localize(descriptionKey) : "", button, null);
		}
	}

	public class ConnectedSI177Page : ConnectedLoggerPage
	{
		public ConnectedSI177Page() : base(true)
		{
		}
	}

	public class ConnectedAquaflexWiFiPage : ConnectedLoggerPage
	{
		public ConnectedAquaflexWiFiPage() : base(false)
		{
		}
	}
}
