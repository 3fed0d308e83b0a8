/*
 * View model for the advanced settings screen of a connected SI177 logger. Its back command is
 * disabled while the view model is busy. When HaveSettingsChanged is set, the command saves the
 * settings and shows any failure in an alert, then pops the page in every case. How the settings
 * are saved depends on the software version the logger reports.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Xamarin.Forms;

using Velsavel.Products.SI177;

namespace Velsavel.Products.AquaflexApp.Mobile.ViewModels
{
    public class ConnectedSI177AdvancedViewModel : BaseViewModel
    {
        private SI177ConnectableLogger _connectableLogger;

        public bool HaveSettingsChanged { get; set; }

        public SI177ConnectableLogger Logger
        {
            get { return _connectableLogger; }
        }
    
        #region Life Cycle

        public Command BackCommand
        {
            get
            {
                // A new Command is built on every read of this property, and its CanExecute checks
                // IsBusy at the time it is queried.
                return new Command(async (arg) => await ExecuteBackCommandAsync(),
                                   (arg) => !IsBusy);
            }
        }

        public ConnectedSI177AdvancedViewModel(SI177ConnectableLogger connectableLogger)
        {
            _connectableLogger = connectableLogger;
        }

        async Task ExecuteBackCommandAsync()
        {
            try
            {
                if (HaveSettingsChanged)
                    await SaveSettings();
            }
            catch (Exception ex)
            {
                Velsavel.Debug.WriteException(ex);

                await AppHelpers.DisplayAlert(L10n.Localize("App_ErrorTitle"), ex.Message, L10n.Localize("Label_Ok"));
            }

            // This runs even when saving threw, once the error alert has been dismissed.
            await NavigationService.PopAsync();
        }

        async Task SaveSettings()
        {
            double version = 0;

            // If the string does not parse as an invariant-culture number, version stays 0, so the
            // older-version branch below is taken.
            double.TryParse(Logger.SoftwareVersion, NumberStyles.Float, CultureInfo.InvariantCulture, out version);

            // For example, "1.13" parses to 1.13 and prompts the user: Ok writes the configs, and
            // No reads them from the logger. "1.14" writes the configs without asking.
            if (version < 1.14)
            {
                if (await AppHelpers.DisplayAlert(L10n.Localize("Connect_AlertConfigSet"),
                                                  L10n.Localize("Connect_AlertConfigSetMessage"),
                                                  L10n.Localize("Label_Ok"),
                                                  L10n.Localize("Label_No")))
                {
                    await Logger.SetConfigs();
                }
                else
                {
                    await Logger.ReadConfigs();
                }
            }
            else
            {
                await Logger.SetConfigs();
            }
        }

        #endregion
    }
}
