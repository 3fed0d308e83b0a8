/*
 * Loads every chart profile stored in the local database into an observable list, sorted by name
 * in descending order, so the user can pick one from a modal page. The constructor starts the load
 * on a background task, and the list is filled on the main thread. Tapping an item passes that
 * profile to the callback given at construction and then closes the modal, even if the callback
 * throws.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;

using Velsavel;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp.Mobile.Views.Connect;
using Velsavel.Products.AquaflexApp.Mobile.Views;

namespace Velsavel.Products.AquaflexApp.Mobile.ViewModels.Charts
{
	public class ChartListViewModel : BaseViewModel {

		#region Private Properties

		/// <summary>
		/// Supplied by the creator and may be null; it is invoked with a null-conditional call, so
		/// a missing callback just skips the hand-off.
		/// </summary>
		private Action<ChartProfile> _onChartProfileSelected;

		#endregion Private Properties

		#region Public Properties

		public System.Collections.ObjectModel.ObservableCollection<ChartProfile> ChartProfileList {
			get {
				return _chartProfileList;
			}
		}

		/// <summary>
		/// Builds a new Command on each read. An argument that is not a ChartProfile becomes null
		/// and is ignored.
		/// </summary>
		public Command ChartItemTapped {
			get {
				return new Command (
					async (arg) => await ExecuteChartItemTapped(arg as ChartProfile)
				);
			}
		}

		public Command BackCommand {
			get {
				return new Command (
					async (arg) => await ExecuteBackCommand()
				);
			}
		}

		#endregion Public Properties

		#region Private Properties

		System.Collections.ObjectModel.ObservableCollection<ChartProfile> _chartProfileList = new System.Collections.ObjectModel.ObservableCollection<ChartProfile> ();

		#endregion Private Properties

		#region Constructor

		public ChartListViewModel (Action<ChartProfile> onChartProfileSelected)
		{
			_onChartProfileSelected = onChartProfileSelected;

			// The load is not awaited, so the constructor returns at once and the list starts
			// empty. Errors are caught inside RefreshChartListAsync.
			Task.Run(async () => {
				await RefreshChartListAsync();
			}).ConfigureAwait (false); 
		}

		#endregion Constructor

		#region Command Executions

		async Task ExecuteChartItemTapped(ChartProfile chartProfile)
		{
			if (chartProfile != null) {
				try {
					_onChartProfileSelected?.Invoke (chartProfile);
				} finally {
					await ExecuteBackCommand ();
				}
			}
		}

		async Task ExecuteBackCommand ()
		{
			await NavigationService.PopModalAsync ();
		}

		async Task RefreshChartListAsync()
		{
			try {
				using (var Db = VelsavelApp.Current.OpenDbConnection()) {
					var chartProfiles = Db.Select<ChartProfile> ();

					// The collection is bound to the view, so it is cleared and refilled on the
					// main thread. The database connection stays open until this finishes.
					await AsyncHelpers.BeginInvokeOnMainThreadAsync(() =>
                    {
					    _chartProfileList.Clear ();
					    // For example, the names "Zeta" and "Alpha" appear in the order Zeta, then
					    // Alpha.
					    foreach (var chartProfile in chartProfiles.OrderByDescending (ch => ch.Name)) {
						    _chartProfileList.Add (chartProfile);
					    }
                    });
				}
			} catch (Exception e) {
				// Failures are only logged, and the list keeps whatever it held when the error
				// happened.
				Debug.WriteException (e, "ChartListViewModel");
			}
		}
		#endregion
	}
}
