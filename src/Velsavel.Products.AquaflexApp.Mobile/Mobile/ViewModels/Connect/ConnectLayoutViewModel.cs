/*
 * Drives the device-discovery screen by scanning for connectable devices on a timer and on demand,
 * and keeping a list of item view models in step with each scan result. The constructor waits 5
 * seconds and then starts a loop that scans every 7.5 seconds. It skips a scan while any listed
 * device is connected or downloading. IsBusy stops scans from overlapping, and each change to it
 * refreshes the scan button's text and enabled state. Consecutive empty scans are counted to show
 * troubleshooting help, and after the first scan the welcome message is hidden.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;

using Velsavel.Products;
using Velsavel.Products.AquaflexApp.Mobile.Views;

namespace Velsavel.Products.AquaflexApp.Mobile.ViewModels.Connect {
	public class ConnectLayoutViewModel : BaseViewModel {
		#region Private Helpers

		/// <summary>
		/// Resolved from DependencyService on every access instead of being cached.
		/// </summary>
		IConnectableDeviceManager ConnectableDeviceManager { 
			get { return DependencyService.Get<IConnectableDeviceManager>(); }
		}

		#endregion Private Helpers

		#region Public Properties

		/// <summary>
		/// The callback passed to SetProperty keeps TroubleShootingIsVisible in step with the
		/// count.
		/// </summary>
		public int EmptyScanCount { 
			get { return _emptyScansCount; } 
			set {
				SetProperty (ref _emptyScansCount, value, nameof(EmptyScanCount), 
					() => OnEmptyScansCountChanged()
				);
			}
		}

		public bool TroubleShootingIsVisible {
			get { return _troubleShootingIsVisible; }
			set {
				SetProperty(ref _troubleShootingIsVisible, value, nameof(TroubleShootingIsVisible));
			}
		}

		public bool WelcomeMesssageIsVisible {
			get { return _welcomeMesssageIsVisible; }
			set {
				SetProperty(ref _welcomeMesssageIsVisible, value, nameof(WelcomeMesssageIsVisible));
			}
		}

		public bool HowToConnectMesssageIsVisible {
			get { return _howToConnectMesssageIsVisible; }
			set {
				SetProperty(ref _howToConnectMesssageIsVisible, value, nameof(HowToConnectMesssageIsVisible));
			}
		}

		/// <summary>
		/// Derived from IsBusy, so OnBusyChanged raises PropertyChanged for it by hand.
		/// </summary>
		public string ScanButtonText {
			get {
				return IsBusy ? L10n.Localize("Label_Scanning") : L10n.Localize("Label_Scan");
			}
		}
				
		public ObservableCollection<ConnectableDeviceItemViewModel> ConnectableDeviceItems {
			get {
				return _connectableDeviceItemViewModels;
			}
		}

		/// <summary>
		/// Builds a new Command on each read. It cannot execute while a scan is in progress.
		/// </summary>
		public Command ScanCommand {
			get {
				return new Command(
					async (arg) => await ExecuteScanCommand(),
					(arg) => !IsBusy
				);
			}
		}

		public Command ConnectableDeviceItemTappedCommand {
			get {
				return new Command(
					async (arg) => await ExecuteConnectableDeviceItemTappedCommand(arg as ConnectableDeviceItemViewModel)
				);
			}
		}

		#endregion Public Properties

		#region Private Properties

		int _emptyScansCount;
		bool _troubleShootingIsVisible;
		bool _welcomeMesssageIsVisible;
		bool _howToConnectMesssageIsVisible;

		ObservableCollection<ConnectableDeviceItemViewModel> _connectableDeviceItemViewModels = new ObservableCollection<ConnectableDeviceItemViewModel>();

		#endregion Private Properties

		#region Constructor

		public ConnectLayoutViewModel ()
		{
			WelcomeMesssageIsVisible = true;
			// This runs without being awaited. The first scan comes 5000 ms after construction,
			// and later scans are spaced 7500 ms apart by ScanTimerLoop.
			Task.Run(async () => {
				await Task.Delay (5000);
				await ScanTimerLoop(7500);
			}).ConfigureAwait (false); 
		}

		#endregion Constructor

		#region Callbacks

		/// <summary>
		/// For example, two empty scans in a row give a count of 2 and show the troubleshooting
		/// section. A scan that finds devices resets the count to 0 and hides it.
		/// </summary>
		void OnEmptyScansCountChanged ()
		{
			if (EmptyScanCount > 0) {
				TroubleShootingIsVisible = true;
			} else {
				TroubleShootingIsVisible = false;
			}
		}

		protected override void OnBusyChanged (bool newState)
		{
			base.OnBusyChanged (newState);
			OnPropertyChanged(nameof(ScanButtonText));
			ScanCommand.ChangeCanExecute();
		}

		#endregion Callbacks

		#region Command Executions

		async Task ExecuteScanCommand()
		{
			await StartScanForConnectableDevices();
		}

		async Task ExecuteConnectableDeviceItemTappedCommand(ConnectableDeviceItemViewModel connectableDeviceItemViewModel)
		{
			// A tap is routed to the item's own ConnectCommand and only runs when that command
			// allows it.
			if (connectableDeviceItemViewModel.ConnectCommand.CanExecute(null)) {
				connectableDeviceItemViewModel.ConnectCommand.Execute(null);
			}
		}

		async Task StartScanForConnectableDevices()
		{
			// The button and the timer loop both come through here, and this check keeps their
			// scans from running together.
			if(IsBusy)
			{
				return;
			}
			IsBusy = true;

			try {

				IEnumerable<ConnectableDevice> scannedConnectableDevices = await ConnectableDeviceManager.ScanAsync();
				WelcomeMesssageIsVisible = false;
				if(scannedConnectableDevices.Count() == 0)
				{
					HowToConnectMesssageIsVisible = false;
                    EmptyScanCount++;
				}
				else
				{
					HowToConnectMesssageIsVisible = true;
					EmptyScanCount = 0;
				}

				// Stale items are collected before the main-thread block. For example, if the list
				// holds A and B and the scan returns B and C, then A is removed, B is updated in
				// place, and C is added.
				var existingToRemove = ConnectableDeviceItems
									   .Where(ed => !scannedConnectableDevices.Any(cd => cd.Id == ed.ConnectableDevice.Id))
									   .ToList();
				
				await AsyncHelpers.BeginInvokeOnMainThreadAsync(() =>
                {
				    foreach (var deviceItem in existingToRemove)
                    {
					    ConnectableDeviceItems.Remove(deviceItem);
				    }
				    foreach (var cDevice in scannedConnectableDevices)
					{
					    var deviceItem = ConnectableDeviceItems.FirstOrDefault(cd => cd.ConnectableDevice.Id == cDevice.Id);
					    if (deviceItem != null)
                        {
						    deviceItem.UpdateFromConnectableDeviceModel(cDevice);		
                        }
                        else
                        {
						    ConnectableDeviceItems.Add(new ConnectableDeviceItemViewModel (cDevice));
					    }
                    }
                });
			} finally {
				// IsBusy is cleared even when ScanAsync throws, so the scan button becomes usable
				// again.
				IsBusy = false;
			}
		}

		#endregion Command Executions

		#region Helper Routines

		/// <summary>
		/// Each pass schedules the next one through a Task.Delay continuation instead of awaiting
		/// it. The rescheduling sits in finally, so a failed scan does not stop the chain, and
		/// nothing in this method ends it.
		/// </summary>
		async Task ScanTimerLoop(int scanInterval)
		{
			try {
				// No scan runs while any listed device is Connected or Downloading.
				if (!_connectableDeviceItemViewModels.Any(log => 
						log.ConnectableDevice.State == ConnectableDeviceState.Connected || 
						log.ConnectableDevice.State == ConnectableDeviceState.Downloading)) {
					await StartScanForConnectableDevices();
				}
			} finally {
				Task.Delay(scanInterval).ContinueWith(t => {
					return ScanTimerLoop(scanInterval);
				}).ConfigureAwait(false);
			}
		}

		#endregion Helper Routines
	}
}
