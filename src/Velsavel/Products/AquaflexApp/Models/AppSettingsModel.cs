/*
 * Keeps this SettingsModel and an AquaflexAppSettings parent in step in both directions. Values
 * are copied in from the parent at construction and on each SettingsChanged event, with
 * updatingModelFromParentSettings set so Notify and DoSaveSettings return early and nothing is
 * written back. Otherwise each Notify copies the values out and saves the parent at once.
 * SaveSettings copies them out and saves on a background task, retrying on "busy" errors.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;

using Velsavel.Data;


namespace Velsavel.Products.AquaflexApp.Models
{
    public class AppSettingsModel : SettingsModel
    {   
        private AquaflexAppSettings parent;
        Task _saveSettingsTask;
        /// <summary>
        /// True only while values are being copied in from the parent; Notify and DoSaveSettings
        /// check it.
        /// </summary>
        bool updatingModelFromParentSettings;

		public AppSettingsModel(AquaflexAppSettings Parent)
        {
			parent = Parent;
			parent.SettingsChanged += parent_SettingsChanged;

			updatingModelFromParentSettings = true;
			UpdateFromParent();
			updatingModelFromParentSettings = false;
		}

		void UpdateFromParent()
		{
			AllowAutoConnect = parent.AllowAutoConnect;

			AquaflexSoilUnits = parent.AquaflexSoilUnits;
			RainfallUnits = parent.RainfallUnits;
			TemperatureUnits = parent.TemperatureUnits;
		}

		void UpdateToParent()
		{
			bool unitChanged = false;

			parent.AllowAutoConnect = AllowAutoConnect;

			if (parent.AquaflexSoilUnits != AquaflexSoilUnits)
				unitChanged = true;

			parent.AquaflexSoilUnits = AquaflexSoilUnits;

			if (parent.RainfallUnits != RainfallUnits)
				unitChanged = true;

			parent.RainfallUnits = RainfallUnits;

			if (parent.TemperatureUnits != TemperatureUnits)
				unitChanged = true;

			parent.TemperatureUnits = TemperatureUnits;

			// The unit converters are rebuilt only when at least one of the three units differs
			// from the parent's. For example, changing only the rainfall units still replaces
			// ValueUnitConverters.Default with all three current units.
			if (unitChanged)
				ValueUnitConverters.Default = new ValueUnitConverters { MoistureUnit = AquaflexSoilUnits, TemperatureUnit = TemperatureUnits, RainfallUnit = RainfallUnits };
		}

		void parent_SettingsChanged(object sender, EventArgs e)
		{
			updatingModelFromParentSettings = true;
			UpdateFromParent();
			updatingModelFromParentSettings = false;
		}

		protected override Task SaveSettings()
		{
			return DoSaveSettings();
		}

		async Task DoSaveSettings(int retryCount = 0)
		{
			if (updatingModelFromParentSettings)
				return; // Skip, we don't want the save below to runaway with events or deadlock

			// Waits for an unfinished earlier save, so two background saves of the parent do not
			// run at once.
			if (_saveSettingsTask != null && !_saveSettingsTask.IsCompleted && !_saveSettingsTask.IsFaulted && !_saveSettingsTask.IsCanceled)
				await _saveSettingsTask; // Wait for old save task to finish

			UpdateToParent();

			_saveSettingsTask = Task.Run(async () =>
			{
				try
				{
					// Save now in the background
					parent.SaveSettings(true);
				}
				catch (Exception exception)
				{
					// Possible Xamarin threading issue when saving file
					if (exception.Message.ToLower().Contains("busy") && retryCount < 2)
					{
						await Task.Delay(500);
						// Each retry passes a higher count, so at most two retries follow the
						// first attempt (counts 0, 1, 2). The exception is logged whether or not a
						// retry starts.
						DoSaveSettings(++retryCount).ConfigureAwait(false);
					}

					Debug.WriteException(exception, "AppSettingsModel.SaveSettings");
				}
			});

			await _saveSettingsTask;
		}

        public override void Notify(string propertyName)
        {
            base.Notify(propertyName);

			if (updatingModelFromParentSettings)
				return;

			UpdateToParent();
			parent.SaveSettings(true);
        }
    }
}
