/*
 * Hosts the charts screen: a page layout that swaps between a plot view, an empty-state view, a
 * share form and two chart editors, and keeps the menu icons in step with whichever is showing.
 * Charts are stored as ChartProfile rows; LoadChartProfileToChartModel reads a profile and its
 * sensor profiles from the database into a ChartModel, and SetChartModel puts that model into the
 * shared chartView on the main thread. Most handlers read the current chart back from
 * chartView.Model, so the field must be created by InitChartLayout before any menu, button or app
 * message can fire. Editors write the bound model back to a profile through
 * SaveChartModeToProfile, and the share form exports the current chart's sensor records as CSV by
 * email or to storage.
 */
using Velsavel.Data;
using Velsavel.Data.Formatting;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp.Mobile;
using Velsavel.Products.AquaflexApp.Mobile.Services;
using Velsavel.Products.AquaflexApp.Mobile.ViewModels.Charts;
using Velsavel.Products.AquaflexApp.Mobile.Views.Charts;
using Velsavel.Products.AquaflexApp.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Velsavel.Controls;

namespace Velsavel.Products.AquaflexApp.Views
{
    /// <summary>
    /// Page layout whose ActiveView is one of five views built once in the constructor; ShowView
    /// switches between them and OnViewShown sets the menu icons for each.
    /// </summary>
    public class ChartsPageLayout : PageLayout 
	{
		/// <summary>
		/// Small name holder that backs the Charts list; the list is created empty in the
		/// constructor.
		/// </summary>
		private class Chart
		{
			public Chart(string name)
			{
				Name = name;
			}
			public string Name { get; private set; }
		}

		private static Color SensorsOnChartFrameColor = Color.FromRgb(59, 132, 195);
		private static Color SensorsOnChartTitleColor = Color.FromRgb(255, 255, 255);
		private static Color StaticsOnChartFrameColor = Color.FromRgb(214, 236, 205);
		private static Color StaticsOnChartTitleColor = Color.FromRgb(60, 118, 61);

		/// <summary>
		/// Created empty in the constructor; none of the chart loading in this class reads or fills
		/// it.
		/// </summary>
		List<Chart> Charts { get; set; }

		/// <summary>
		/// The single plot view shared by every path; its Model is either a ChartModel or, before
		/// anything loads, a plain PlotModel with the empty-chart title, which is why most readers
		/// cast with "as" and check for null.
		/// </summary>
		private OxyPlot.Xamarin.Forms.PlotView chartView;
		/// <summary>
		/// Relative layout holding the range buttons and chartView; it is the view most actions
		/// return to.
		/// </summary>
		private Layout chartlayout;

		/// <summary>
		/// Empty-state view shown when the database holds no chart profiles.
		/// </summary>
		private Layout nochartslayout;
		private Layout listlayout;

		/// <summary>
		/// Share form; its two date pickers are read when an export button is pressed.
		/// </summary>
		private StackLayout sharelayout;
		private DatePicker shareFromPicker;
		private DatePicker shareToPicker;

		/// <summary>
		/// The edit and create layouts are two separate instances from the same builder, each bound
		/// to its own ChartModel when opened.
		/// </summary>
		private Layout editlayout;
		private Layout createlayout;

		/// <summary>
		/// Menu items kept so OnViewShown and the tap handlers can toggle their IsActive flags.
		/// </summary>
		private PageMenuLayoutItem backIcon;
		private PageMenuLayoutItem createIcon;
		private PageMenuLayoutItem deleteIcon;
		private PageMenuLayoutItem editIcon;
		private PageMenuLayoutItem listIcon;
		private PageMenuLayoutItem shareIcon;

		// Widths for list items
		private double boxItemWidth = 300.0d;

		// No Chart sizes
		private double noChartsFontSize = Device.Idiom == TargetIdiom.Phone ? 14.0d : 20.0d;
		private double noChartsIconSize = Device.Idiom == TargetIdiom.Phone ? 64.0d : 128.0d;

		// Chart range button height
		private double chartsRangeButtonHeight = Device.Idiom == TargetIdiom.Phone ? 45.0d : 50.0d;

		/// <summary>
		/// Resolved from the DependencyService on every access rather than cached.
		/// </summary>
		public INavigation NavigationService
		{
			get
			{
				return DependencyService.Get<INavigation>();
			}
		}

		/// <summary>
		/// Resolved on every access; DependencyService.Get returns null when no implementation is
		/// registered, which ExportChartToFile checks before showing a toast.
		/// </summary>
		public IToastService ToastService
		{
			get
			{
				return DependencyService.Get<IToastService>();
			}
		}

		/// <summary>
		/// Builds the menu, then every view, then subscribes to messages; chartView only exists
		/// after InitChartLayout, so the subscriptions and the converter handler must come after
		/// it.
		/// </summary>
		public ChartsPageLayout()
			: base(L10n.Localize("Title_Charts", null), AppHelpers.GetImageSource("Velsavel.Products.AquaflexApp.Images.charticon128.png"))
		{
			// Each menu item forwards its tap to the matching private handler with this page as
			// sender.
			listIcon = this.AddMenuItem("List", AppHelpers.GetImageSource("Velsavel.Products.AquaflexApp.Images.iconList64.png"), false, m=>
			{
				OnListTapped(this, new EventArgs());
			});
			backIcon = this.AddMenuItem("Back", AppHelpers.GetImageSource("Velsavel.Products.AquaflexApp.Images.iconBack64.png"), false, m=>
			{
				OnBackTapped(this, new EventArgs());
			});
			editIcon = this.AddMenuItem("Edit", AppHelpers.GetImageSource("Velsavel.Products.AquaflexApp.Images.iconEdit64.png"), false, m=>
			{
				OnEditTapped(this, new EventArgs());
			});
			deleteIcon = this.AddMenuItem("Delete", AppHelpers.GetImageSource("Velsavel.Products.AquaflexApp.Images.iconTrash64.png"), false, m =>
			{
				OnDeleteTapped(this, new EventArgs());
			});
			shareIcon = this.AddMenuItem("Share", AppHelpers.GetImageSource("Velsavel.Products.AquaflexApp.Images.iconShare64.png"), false, m =>
			{
				OnShareTapped(this, new EventArgs());
			});
			createIcon = this.AddMenuItem("Add", AppHelpers.GetImageSource("Velsavel.Products.AquaflexApp.Images.iconPlus64.png"), false, m =>
			{
				OnCreateTapped(this, new EventArgs());
			});

			// Starts empty; nothing else in this class adds to it.
			Charts = new List<Chart>();

			// The share, edit and create layouts are built before the chart layout; none of them
			// reads chartView while being built, only when their handlers run.
			InitShareLayout();
			InitEditLayout();
			InitCreateLayout();

			InitNoChartsLayout();
			InitChartLayout();

			// Subscriptions depend on chartView, so this call has to follow InitChartLayout.
			RegisterAppMessages();

			// When the app's unit converters change, the shown chart is rebuilt from its saved
			// profile with a forced reload, so the new ChartModel picks up the converters from
			// GetAppValueConverters; a chart with no profile is left as is.
			ValueUnitConverters.DefaultConvertersChanged += (s, e) =>
			{
				if (chartView.Model != null && chartView.Model is ChartModel)
				{
					var cp = (chartView.Model as ChartModel).Profile;
					if (cp != null)
					{
						var m = LoadChartProfileToChartModel(cp, true);
						SetChartModel(m);
					}
				}
			};
		}
        /// <summary>
        /// Subscribes to the app-wide messages that change which data a chart shows; data work runs
        /// on the thread pool and SetChartModel moves the view update back to the main thread.
        /// </summary>
        private void RegisterAppMessages()
        {
            // A newly added profile is loaded with a forced reload and displayed in place of the
            // current chart.
            AppMessaging.Subscribe<ChartProfile>(this, "ChartProfileAdded", async (chartProfile) => 
            {
                await Task.Run(() => 
                {
                    var m = LoadChartProfileToChartModel(chartProfile, true);
                    SetChartModel(m);
                });
            });
            AppMessaging.Subscribe<SensorProfile[]>(this, "SensorProfilesDataAdded", async (sensorProfiles) => 
            {
                await Task.Run(() => { OnSensorsDataAdded(sensorProfiles); });
            });
            AppMessaging.Subscribe<SensorProfile[]>(this, "SensorProfilesRemoved", async (sensorProfiles) => 
            {
                await Task.Run(() => { OnSensorsDeleted(sensorProfiles); });
            });
            // After a database clear there are no profiles left, so the empty-state view is shown
            // on the main thread.
            AppMessaging.Subscribe(this, "DatabaseCleared", async () =>
            {
                await AsyncHelpers.BeginInvokeOnMainThreadAsync(() => 
                {
                    ShowView(nochartslayout);    
                });
            });
        }

        #region IApplicationView overrides
        /// <summary>
        /// Loads the first stored chart profile, or an empty chart when there is none, and shows
        /// the chart view once app start-up is done.
        /// </summary>
        protected override void OnApplicationInitComplete()
        {
            Debug.Info("App ChartsPage OnApplicationInitComplete()");
            //load the current overview
            SetChartModel(LoadChartProfileToChartModel(), true);
        }
		#endregion

        #region Data loading and refreshing methods
		/// <summary>
		/// Reloads the shown chart from the database only when one of its sensor traces has the
		/// same Id as a sensor in the polled list; otherwise the update is ignored.
		/// </summary>
		public void OnSensorsDataAdded(IEnumerable<SensorProfile> SensorList)
		{
			if (chartView.Model != null && chartView.Model is ChartModel)
			{
				// Check the charts currently loaded in the model, if any of them match a sensor we have just polled
				var currentChart = (chartView.Model as ChartModel);
				// True when at least one trace on the chart shares an Id with any of the new
				// sensor data; for example traces with Ids 3 and 7 and a poll of sensors 7 and 9
				// give true.
				var matchesSensorList = currentChart.GetSensorTraces().Where(t => SensorList.Any(q => q.Id == t.Id)).ToList().Any();
				if (matchesSensorList)
				{
					// Reload the model from database
					var m = LoadChartProfileToChartModel(currentChart.Profile, true);
					SetChartModel(m);
				}
			}
		}
		/// <summary>
		/// Drops traces whose sensor was removed from the shown chart, on the main thread because
		/// the model is bound to the plot.
		/// </summary>
		public void OnSensorsDeleted(IEnumerable<SensorProfile> SensorList)
		{
			if (chartView.Model != null && chartView.Model is ChartModel)
			{
				var model = (chartView.Model as ChartModel);
				// Collects every matching trace first, so the later removals do not change the
				// sequence being filtered.
				List<SensorChartTrace> matchedTraces = model.GetSensorTraces().Where(t => SensorList.Any(q => q.Id == t.Id)).ToList();
				if (matchedTraces.Count > 0)
				{
					Device.BeginInvokeOnMainThread(() => 
					{
						foreach (var trace in matchedTraces)
						{
							model.RemoveSensor(trace);
						}
						// counted once they are removed
						if (model.SensorTraceCount == 0)
						{
							// With no sensor traces left the chart falls back to the first stored
							// profile; showing chartlayout then lets OnViewShown switch to the
							// empty-state view when the database has no charts.
							var m = LoadChartProfileToChartModel(null);
							SetChartModel(m);
							ShowView(chartlayout);
						}
					});

				}
			}
		}

		/// <summary>
		/// Displays the given profile, or reloads the current one when null is passed; the database
		/// read runs on the thread pool and SetChartModel posts the result to the main thread.
		/// </summary>
		public void ShowChartProfile(ChartProfile cp)
		{
			// A null argument means refresh: the current model's profile is used, and it stays
			// null when the chart has no profile, so the load then picks the first stored chart.
			if (cp == null)
			{
				var model = GetCurrentModel();
				cp = model != null ? model.Profile : cp;
			}
			Task.Run(() =>
			{
				var m = LoadChartProfileToChartModel(cp, true);
				SetChartModel(m);
			});
		}
		#endregion
        #region View overrides
        /// <summary>
        /// Tapping the page icon again while an editor or the share form is open saves and returns
        /// to the chart; from the chart or empty-state view it opens the chart list instead.
        /// </summary>
        public override void OnIconTappedWhenActive()
		{
			base.OnIconTappedWhenActive();
			if (ActiveView != chartlayout && ActiveView != nochartslayout)
			{
				OnSaveTapped(this, new EventArgs());
				ShowView(chartlayout);
			}
			else
			{
				OnListTapped(this, new EventArgs());
			}
		}

		public override void OnIconTapped()
		{
			base.OnIconTapped();
		}

		/// <summary>
		/// Reapplies the chart's own From/To range so the X axis is recalculated for the new
		/// orientation before the base layout reacts.
		/// </summary>
		public override void OnScreenRotate(ViewOrientation newState)
		{
            if (chartView != null)
            {
                ChartModel model = GetCurrentModel();
                if (model != null)
                {
                    model.SetXAxisRange(model.FromUtc, model.ToUtc);
                }
            }
			base.OnScreenRotate(newState);
		}

		/// <summary>
		/// The hardware back button also saves any open editor, after the base handling.
		/// </summary>
		public override void OnBackButtonPressed()
		{
			base.OnBackButtonPressed();
			OnSaveTapped(this, new EventArgs());
		}
		/// <summary>
		/// For all tapped events;
		/// 1. Hide or show icons appropriatly
		/// 2. Show correct page
		/// </summary>
		private void OnBackTapped(object sender, EventArgs args)
		{
			OnSaveTapped(sender, args);
			ShowView(chartlayout);
			chartlayout.Focus();
		}
		/// <summary>
		/// Commits whichever editor is active; on the chart view or the share form nothing is
		/// saved, and focus returns to the page in every case.
		/// </summary>
		private void OnSaveTapped(object sender, EventArgs args)
		{
			if (ActiveView != chartlayout)
			{
				if (ActiveView == editlayout)
				{
					OnEditSaveTapped(sender, args);
				}
				else if (ActiveView == createlayout)
				{
					OnCreateSaveTapped(sender, args);
				}
			}
            this.Focus();
		}

		/// <summary>
		/// Opens the chart list as a modal; its callback switches to the chart view and then loads
		/// the picked profile in the background.
		/// </summary>
		private async void OnListTapped(object sender, EventArgs args)
		{
            var chartList = new ChartListModal()
            {
                BindingContext = new ChartListViewModel((selectChartProfile) =>
                {

                    ShowView(chartlayout);
                    ShowChartProfile(selectChartProfile);
                })
            };
            await NavigationService.PushModalAsync(chartList);
		}

		/// <summary>
		/// Editing needs a saved chart: a model without a profile, or the placeholder PlotModel,
		/// leaves the view unchanged.
		/// </summary>
		private void OnEditTapped(object sender, EventArgs args)
		{
			var tm = chartView.Model as ChartModel;
			if (tm != null && tm.Profile != null)
			{
				// Fills the model's list of sensors not yet on the chart, which the edit layout
				// binds as UnusedSensorTraces.
				tm.UpdateUnusedSensorTraces();
				editlayout.BindingContext = tm;
				ShowView(editlayout);
				editlayout.ForceLayout();
				backIcon.IsActive = true;
			}
		}

        /// <summary>
        /// Create always starts from a fresh ChartModel with no profile, so a previous unsaved
        /// draft is discarded.
        /// </summary>
        private void OnCreateTapped(object sender, EventArgs args)
		{
			ChartModel tm = new ChartModel { IsSmallScreen = true };
			tm.UpdateUnusedSensorTraces();
			createlayout.BindingContext = tm;
			ShowView(createlayout);
			createlayout.ForceLayout();
			backIcon.IsActive = true;
		}

		/// <summary>
		/// Deletes the shown chart's profile after the user confirms, then loads the first
		/// remaining profile.
		/// </summary>
		private async void OnDeleteTapped(object sender, EventArgs args)
		{
			var model = chartView.Model as ChartModel;
			if (model != null)
			{
				// A chart without a stored profile cannot be deleted; the alert only tells the
				// user so.
				if (model.Profile == null)
				{
					await AppHelpers.DisplayAlert(L10n.Localize("Chart_AlertDelete"), L10n.Localize("Chart_AlertDelete"), L10n.Localize("Label_Ok"));
				}
				else
				{
					var res = await AppHelpers.DisplayAlert(L10n.Localize("Chart_AlertDelete"), L10n.Localize("Chart_AlertDeleteMessage"), L10n.Localize("Label_Delete"), L10n.Localize("Label_Cancel"));
					if (res)
					{
						using (var db = VelsavelApp.Current.OpenDbConnection())
						{
							// Removes the profile row by Id; the deletion happens on the calling
							// thread before the model is reloaded.
							db.Delete(typeof(ChartProfile), "Id = {0}", model.Profile.Id);

						}
						// With no argument the load picks the first stored profile; if none is
						// left the current model is returned unchanged.
						var m = LoadChartProfileToChartModel();
						SetChartModel(m);
						Device.BeginInvokeOnMainThread(() =>
						{
							// The chart list is read again here to decide between the chart and
							// empty-state views.
							ShowView(GetChartList().Count > 0 ? chartlayout : nochartslayout);
						});
					}
				}
			}
		}

		/// <summary>
		/// Opens the share form with the pickers set to the chart's current range; without a
		/// ChartModel nothing happens.
		/// </summary>
		private void OnShareTapped(object sender, EventArgs args)
		{
			var cm = (chartView.Model as ChartModel);
			if (cm == null)
			{
				return;
			}
			shareFromPicker.Date = cm.From;
			shareToPicker.Date = cm.To;
			// Both pickers stop at today, since records cannot exist after now.
			shareFromPicker.MaximumDate = DateTime.Now;
			shareToPicker.MaximumDate = DateTime.Now;
			ShowView(sharelayout);
		}

		private void OnShareComplete()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				ShowView(chartlayout);
			});
		}

		/// <summary>
		/// Writes the edited model back to its own profile, clears the sensor series cache and
		/// rebinds the same model to the plot.
		/// </summary>
		private void OnEditSaveTapped(object sender, EventArgs args)
		{
			var tm = editlayout.BindingContext as ChartModel;
			if (tm != null)
			{
				var cp = tm.Profile;
				SaveChartModeToProfile(tm, cp);
				
				// Passing null wipes the cached series so the next draw reads the edited traces
				// afresh.
				tm.RefreshSensorSeries(null); // We want to wipe the cache
				SetChartModel(tm);
			}
			ShowView(chartlayout);
		}
		/// <summary>
		/// A new chart is saved only when it has at least one sensor or static trace; an empty
		/// draft is dropped and the chart view is shown.
		/// </summary>
		private void OnCreateSaveTapped(object sender, EventArgs args)
		{
			ChartProfile cp = null;
			var tm = createlayout.BindingContext as ChartModel;
			if (tm != null)
			{
				// The saved profile is then looked up again by Id and loaded with a forced reload,
				// so the plot shows the stored version.
				if (tm.SensorTraceCount > 0 || tm.StaticTraceCount > 0)
				{
					cp = new ChartProfile();
					SaveChartModeToProfile(tm, cp);
					SetChartModel(LoadChartProfileToChartModel(cp, true));
				}
			}
			ShowView(chartlayout);
		}

		/// <summary>
		/// Copies the title and every trace of the model into the profile and saves it; a null
		/// model does nothing.
		/// </summary>
		private void SaveChartModeToProfile(ChartModel model, ChartProfile profile)
		{
			if (model == null)
			{
				return;
			}
			// A null profile is replaced by a new one inside this method only; the caller's
			// variable keeps its null.
			if (profile == null)
			{
				profile = new ChartProfile();
			}
			profile.Name = model.Title;
			profile.Modified = DateTime.Now;
			// Both trace strings are cleared first so the loops rebuild them from the model's
			// current traces instead of appending to old ones.
			profile.SensorTracesInfo = string.Empty;
			profile.StaticTracesInfo = string.Empty;
			foreach (var t in model.GetSensorTraces())
			{
				profile.AddSensorTrace(t);
			}
			foreach (var t in model.GetStaticLines())
			{
				profile.AddStaticTrace(t);
			}
			// An unnamed chart takes the name of its first sensor's profile, or an empty name when
			// it has no sensor traces.
			if (string.IsNullOrWhiteSpace(profile.Name))
			{
				profile.Name = model.SensorTraceCount > 0 ? model.GetSensorTraces().First().Profile.Name : "";
			}
			using (var db = VelsavelApp.Current.OpenDbConnection())
			{
				db.Save(profile);
			}
		}
        /// <summary>
        /// Redraws first so the plot has sizes from the layout, then shows chartlayout, which may
        /// hand over to the empty-state view.
        /// </summary>
        public override void OnShow()
		{
			base.OnShow();
			RedrawChartView();
			ShowView(chartlayout);
		}

		/// <summary>
		/// Leaving the page while an editor is open saves it; the chart, empty-state and share
		/// views have nothing to save.
		/// </summary>
		public override void OnHide()
		{
			if (ActiveView != chartlayout && ActiveView != nochartslayout)
			{
				OnSaveTapped(this, new EventArgs());
			}
			base.OnHide();
		}
		/// <summary>
		/// Chooses the icon set for the view just shown: full menu on the chart, list and create on
		/// the empty state, and only back on the editors and share form.
		/// </summary>
		public override void OnViewShown(View view)
		{
			if (view == chartlayout)
			{
				listIcon.IsActive = true;
				createIcon.IsActive = true;
				editIcon.IsActive = true;
				deleteIcon.IsActive = true;
				shareIcon.IsActive = true;
				backIcon.IsActive = false;
				// Every time the chart view is shown the profile table is read; with no rows the
				// page switches to the empty-state view instead.
				var chartlist = GetChartList();
				if (chartlist.Count > 0)
				{
					RedrawChartView();
				}
				else
				{
					ShowView(nochartslayout);
				}
			}
			else if (view == nochartslayout)
			{
				listIcon.IsActive = true;
				editIcon.IsActive = false;
				createIcon.IsActive = true;
				shareIcon.IsActive = false;
				deleteIcon.IsActive = false;
				backIcon.IsActive = false;
			}
			else
			{
				listIcon.IsActive = false;
				editIcon.IsActive = false;
				createIcon.IsActive = false;
				shareIcon.IsActive = false;
				deleteIcon.IsActive = false;
				backIcon.IsActive = true;
			}
			base.OnViewShown(view);
		}
		/// <summary>
		/// Turns off all six menu icons at once.
		/// </summary>
		private void HideIcons()
		{
			editIcon.IsActive = false;
			createIcon.IsActive = false;
			listIcon.IsActive = false;
			shareIcon.IsActive = false;
			deleteIcon.IsActive = false;
			backIcon.IsActive = false;
		}
		/// <summary>
		/// The editing icon set is only the back icon; these two toggle it alone.
		/// </summary>
		private void HideEditingIcons()
		{
			backIcon.IsActive = false;
		}
		private void ShowEditingIcons()
		{
			backIcon.IsActive = true;
		}
		#endregion
		#region Chart layout methods

		/// <summary>
		/// Detaching and reattaching the model forces the PlotView to redraw; the view is then
		/// sized to the chart layout's current bounds.
		/// </summary>
		private void RedrawChartView()
		{
			var model = chartView.Model;
			// If there was no model the view is simply left empty.
			chartView.Model = null;
			if (model != null)
			{
				model.InvalidatePlot(true);
				chartView.Model = model;
				chartView.HeightRequest = chartlayout.Height;
				chartView.WidthRequest = chartlayout.Width;
				chartlayout.ForceLayout();
				ForceLayout();
			}
		}
		/// <summary>
		/// Swaps a new model into the plot on the main thread, so it can be called from the
		/// thread-pool loaders; showView also switches to the chart layout afterwards.
		/// </summary>
		private void SetChartModel(ChartModel model, bool showView = false)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				var m = chartView.Model;
				chartView.Model = null;
				// true makes the model refresh its data before it is shown.
				model.InvalidatePlot(true);
				chartView.Model = model;
				chartlayout.ForceLayout();
				ForceLayout();
				if (showView)
				{
					ShowView(chartlayout);
				}
			});
		}

		/// <summary>
		/// Reads every stored ChartProfile in a short-lived connection; an empty table gives an
		/// empty list.
		/// </summary>
		private List<ChartProfile> GetChartList()
		{
			List<ChartProfile> list;
			using (var db = VelsavelApp.Current.OpenDbConnection())
			{
				list=db.Select<ChartProfile>();
			}
			return list;
		}
		#endregion
		#region Create View Layouts
		/// <summary>
		/// The empty-state view is a ChartListEmptyView instance held as a plain Layout.
		/// </summary>
		private void InitNoChartsLayout()
		{
            this.nochartslayout = new ChartListEmptyView();
		}

		/// <summary>
		/// Builds the range button bar above the plot and places both in a RelativeLayout so the
		/// plot takes all space under the bar.
		/// </summary>
		private void InitChartLayout()
		{

			var layout = new RelativeLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = 0
			};
			var fixedlayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.End,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Spacing = 5,
				Padding = new Thickness(0, 5, 0, 0),
			};
			#region timeranges
			// Each range button sets the span of the X axis on a ChartModel; the placeholder
			// PlotModel ignores the span.
			var todayButton = new Button 
			{ 
				Text = L10n.Localize("Chart_ButtonDay"), 
				Font = AppHelpers.FontItemButton, 
				TextColor = Xamarin.Forms.Color.White, 
				FontSize = AppHelpers.FontSizeButtonText, 
				BackgroundColor = AppHelpers.ButtonColorBlue,
				WidthRequest = AppHelpers.ButtonInlineMinWidth + 5,
				HeightRequest = chartsRangeButtonHeight
			};
			var weekButton = new Button 
			{ 
				Text = L10n.Localize("Chart_ButtonWeek"), 
				Font = AppHelpers.FontItemButton, 
				TextColor = Xamarin.Forms.Color.White,
				FontSize = AppHelpers.FontSizeButtonText,
				BackgroundColor = AppHelpers.ButtonColorBlue,
				WidthRequest = AppHelpers.ButtonInlineMinWidth + 5,
				HeightRequest = chartsRangeButtonHeight
			};
			var monthButton = new Button 
			{ 
				Text = L10n.Localize("Chart_ButtonMonth"), 
				Font = AppHelpers.FontItemButton, 
				TextColor = Xamarin.Forms.Color.White,
				FontSize = AppHelpers.FontSizeButtonText,
				BackgroundColor = AppHelpers.ButtonColorBlue,
				WidthRequest = AppHelpers.ButtonInlineMinWidth + 5,
				HeightRequest = chartsRangeButtonHeight
			};
			var threemonthButton = new Button 
			{ 
				Text = L10n.Localize("Chart_Button3Month"), 
				Font = AppHelpers.FontItemButton, 
				TextColor = Xamarin.Forms.Color.White,
				FontSize = AppHelpers.FontSizeButtonText,
				BackgroundColor = AppHelpers.ButtonColorBlue,
				WidthRequest = AppHelpers.ButtonInlineMinWidth + 5,
				HeightRequest = chartsRangeButtonHeight
			};
			var latestButton = new Button 
			{ 
				Text = L10n.Localize("Chart_ButtonLatest"), 
				Font = AppHelpers.FontItemButton, 
				TextColor = Xamarin.Forms.Color.White,
				FontSize = AppHelpers.FontSizeButtonText,
				BackgroundColor = AppHelpers.ButtonColorGreen,
				WidthRequest = AppHelpers.ButtonInlineMinWidth + 5,
				HorizontalOptions = LayoutOptions.End,
				HeightRequest = chartsRangeButtonHeight
			};

			// One day span; this button only invalidates the plot instead of running
			// RedrawChartView.
			todayButton.Clicked += (s, e) =>
			{
				if (chartView.Model is ChartModel)
				{
					(chartView.Model as ChartModel).SetXAxisSpan(new TimeSpan(1, 0, 0, 0));
				}
				chartView.Model.InvalidatePlot(false);
			};
			// Week, month and three-month buttons set spans of 7, 30 and 90 days and then redraw.
			weekButton.Clicked += (s, e) =>
			{
				if (chartView.Model is ChartModel)
				{
					(chartView.Model as ChartModel).SetXAxisSpan(new TimeSpan(7, 0, 0, 0));
				}
				RedrawChartView();
			};
			monthButton.Clicked += (s, e) =>
			{
				if (chartView.Model is ChartModel)
				{
					(chartView.Model as ChartModel).SetXAxisSpan(new TimeSpan(30, 0, 0, 0));
				}
				RedrawChartView();
			};
			threemonthButton.Clicked += (s, e) =>
			{
				if (chartView.Model is ChartModel)
				{
					(chartView.Model as ChartModel).SetXAxisSpan(new TimeSpan(90, 0, 0, 0));
				}
				RedrawChartView();
			};
			// Passing null for both ends resets the axis to the model's default range.
			latestButton.Clicked += (s, e) =>
			{
				if (chartView.Model is ChartModel)
				{
					(chartView.Model as ChartModel).SetXAxisRange(null, null);
				}
				RedrawChartView();
			};

			// Phones get only month, week and latest; the three-month and day buttons are added on
			// larger idioms, left to right from the widest span.
			if (Device.Idiom != TargetIdiom.Phone)
				fixedlayout.Children.Add(threemonthButton);
			fixedlayout.Children.Add(monthButton);
			fixedlayout.Children.Add(weekButton);
			if (Device.Idiom != TargetIdiom.Phone)
				fixedlayout.Children.Add(todayButton);
			fixedlayout.Children.Add(latestButton);
			#endregion
			// The plot starts with a plain PlotModel titled as the empty chart, so it has a model
			// before any profile is loaded.
			this.chartView = new OxyPlot.Xamarin.Forms.PlotView
			{
				// Custom View
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				Model = new OxyPlot.PlotModel { Title = L10n.Localize("Chart_EmptyChart") }
			};
			layout.Children.Add(fixedlayout,
				 Constraint.RelativeToParent(parent =>
					{
						// Centres the bar using a fixed width of 270 on phones and 450 elsewhere;
						// a 400-wide phone parent gives x = (400 - 270) / 2 = 65.
						return (parent.Width - (Device.Idiom == TargetIdiom.Phone ? 270: 450)) / 2.0;
					}),
				 Constraint.RelativeToParent(parent =>
					{
						return 0;
					})
			);
			// The plot starts at the bar's bottom edge and spans the full parent width.
			layout.Children.Add(chartView,
				  Constraint.RelativeToParent(parent =>
					{
						return parent.X;
					}),
				Constraint.RelativeToView(fixedlayout, (parent, sibling) =>
					{
						return sibling.Y + sibling.Height;
					}),
				 Constraint.RelativeToParent(parent =>
					{
						return parent.Width;
					}),
				Constraint.RelativeToView(fixedlayout, (parent, sibling) =>
					{
						// Height is what remains under the bar; with a 600-high parent and a bar
						// ending at 55 the plot gets 545.
						return parent.Height - (sibling.Y + sibling.Height);
					})
			);

			this.chartlayout = layout;
		}

		/// <summary>
		/// Builds the share form: from and to date pickers, an email button on every platform and a
		/// file button only where the platform callback adds it.
		/// </summary>
		private void InitShareLayout()
		{
			this.sharelayout = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Spacing = 5,
				Padding = 5
			};

			var fromLabel = new Label
			{
				Text = L10n.Localize("Chart_ExportFrom"),
				FontSize = 24,
				HorizontalOptions = LayoutOptions.Center
			};
			shareFromPicker = new DatePicker {HorizontalOptions = LayoutOptions.Center, Format = "D"};
			var toLabel = new Label 
			{ 
				Text = L10n.Localize("Chart_ExportTo"),
				FontSize = 24,
				HorizontalOptions = LayoutOptions.Center
			};
			shareToPicker = new DatePicker { HorizontalOptions = LayoutOptions.Center, Format = "D" };

			// Keeps From before To: picking a From after To moves To to the day after From, and
			// picking a To before From moves From to the day before To.
			shareFromPicker.DateSelected += (s, e) => 
			{ 
				if (shareToPicker.Date < shareFromPicker.Date) 
				{ 
					shareToPicker.Date = shareFromPicker.Date.AddDays(1); 
				} 
			};
			shareToPicker.DateSelected += (s, e) => 
			{ 
				if (shareToPicker.Date < shareFromPicker.Date) 
				{ 
					shareFromPicker.Date = shareToPicker.Date.AddDays(-1);
				} 
			};

			// Both export buttons share this size and layout and differ only in colour, text and
			// icon.
			var emailbutton = new ImageButton
			{
				ImageHeightRequest = 50,
				ImageWidthRequest = 50,
				WidthRequest = 270,
				HeightRequest = 60,
				FontSize = 24,
				TextColor = Color.White,
				BackgroundColor = Color.FromHex("3d509f"),
				Orientation = ImageButtonOrientation.TextLeft,
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.Center,
				Text = L10n.Localize("Chart_ExportEmail"),
				Source = AppHelpers.GetImageSource("Velsavel.Products.AquaflexApp.Images.iconEmail.png")
			};
			var filebutton = new ImageButton
			{
				ImageHeightRequest = 50,
				ImageWidthRequest = 50,
				WidthRequest = 270,
				HeightRequest = 60,
				FontSize = 24,
				TextColor = Color.White,
				BackgroundColor = Color.FromHex("dc021e"),
				Orientation = ImageButtonOrientation.TextLeft,
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.Center,
				Text = L10n.Localize("Chart_ExportCsv"),
				Source = AppHelpers.GetImageSource("Velsavel.Products.AquaflexApp.Images.iconFile.png")
			};

			this.sharelayout.Children.Add(fromLabel);
			this.sharelayout.Children.Add(shareFromPicker);
			this.sharelayout.Children.Add(AppHelpers.MakeDivider());
			this.sharelayout.Children.Add(toLabel);
			this.sharelayout.Children.Add(shareToPicker);
			this.sharelayout.Children.Add(AppHelpers.MakeDivider());
			this.sharelayout.Children.Add(emailbutton);

			// File export is offered on Android and Windows Phone only
			Device.OnPlatform(Android: () => { this.sharelayout.Children.Add(filebutton); },
				WinPhone: () => { this.sharelayout.Children.Add(filebutton); });
            // Exports run on the thread pool; the continuation handles any exception from the task
            // and then always returns to the chart view.
            emailbutton.Clicked += (s, e) => 
            {
                Task.Run(() => {
                    // Adding one day makes the range end at midnight after the To day, so picking
                    // the same day for both exports that whole day.
                    ExportChartToEmail(shareFromPicker.Date, shareToPicker.Date.AddDays(1)); // the To day included
                }).ContinueWith(task =>
                {
                    task.HandleExceptions();
                    OnShareComplete();
				});
            };
            // Same flow as email, writing the CSV to app storage instead.
            filebutton.Clicked += (s, e) =>
            {
                Task.Run(() => {
                    ExportChartToFile(shareFromPicker.Date, shareToPicker.Date.AddDays(1)); // the To day included
                }).ContinueWith(task =>
                {
                    task.HandleExceptions();
                    OnShareComplete();
				});
            };
		}

		/// <summary>
		/// Edit and create each get their own layout from the same builder, so their bindings stay
		/// apart.
		/// </summary>
		private void InitEditLayout()
		{
			this.editlayout = GenerateCreateEditLayout();
		}
		private void InitCreateLayout()
		{

			this.createlayout = GenerateCreateEditLayout();
		}

		/// <summary>
		/// Builds a scrolling editor bound to a ChartModel: name entry, sensors on the chart,
		/// static lines with an add row, and available sensors. Every handler reads
		/// layout.BindingContext when it fires, so it acts on whichever model is bound at that
		/// moment.
		/// </summary>
		private Layout GenerateCreateEditLayout()
		{
			var layout = new ScrollWrapLayout { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.FillAndExpand };
			// Blank text is ignored, so clearing the entry keeps the previous title.
			var nameEntry = AppHelpers.MakeLabelEntryBinded(L10n.Localize("Chart_CreateChartName"), "Title", (sender, e) =>
				{
					var m = layout.BindingContext as ChartModel;
					if (m != null && !string.IsNullOrWhiteSpace(e.NewTextValue) && m.Title != e.NewTextValue)
					{
						m.Title = e.NewTextValue;
					}
				}, L10n.Localize("Chart_CreateChartEnterName"));

			nameEntry.HorizontalOptions = LayoutOptions.Center;
			nameEntry.Margin = new Thickness(3, 5);
			nameEntry.WidthRequest = 310;
			// Declared before the templates so the cell handlers can capture it; it is assigned
			// before any cell can be tapped.
			ListView sensorsList = null;
			var sensorView = new ExpandingListView();
			sensorView.HorizontalOptions = LayoutOptions.Fill;
			sensorView.Header = new Binding("Tag");
			sensorView.HeaderTemplate = new DataTemplate(() =>
			{
				return AppHelpers.MakeAreaHeading(L10n.Localize("Chart_SensorsOnChart"), 40);
			});
			sensorView.RowHeight = 50;
			sensorView.ItemTemplate = new DataTemplate(() =>
			{
				// Remove takes the trace off the bound model and relayouts the list so its height
				// follows the new item count.
				var cell = new ViewCell { View = AppHelpers.MakeSensorTraceListItem(L10n.Localize("Label_Remove"), (s, e) => 
					{
						var tm = layout.BindingContext as ChartModel;
						if (tm != null)
						{
							var sensor = (s as View).BindingContext as ISensorSeries;
							if (sensor != null)
							{
								tm.RemoveSensor(sensor.ChartTrace);
								//force relayout on the sensors list
								doForceLayoutForListView(sensorsList);
							}
						}
					}, (s,e)=>
					{
						// Renaming a sensor saves its sensor profile to the database straight
						// away, not when the chart is saved.
						var model = (s as View).BindingContext as ISensorSeries;
						if (model != null)
						{
							using (var db = VelsavelApp.Current.OpenDbConnection())
							{
								model.ChartTrace.Profile.Name = e.NewTextValue;
								db.Save(model.ChartTrace.Profile);
							}
						}
					})};
				return cell;
			});
			sensorsList = sensorView;
			sensorView.SetBinding(ListView.ItemsSourceProperty, "SensorSeries");
            ListView unusedsensorsList = null;
			var unusedSensorView = new ExpandingListView();
            unusedSensorView.HorizontalOptions = LayoutOptions.Start;
            unusedSensorView.Header = new Binding("Tag");
			unusedSensorView.HeaderTemplate = new DataTemplate(() =>
			{
				return AppHelpers.MakeAreaHeading(L10n.Localize("Chart_SensorsAvailable"), 40);
			});
			unusedSensorView.RowHeight = 50;
			// Available-sensor rows add the trace to the bound model and relayout this list.
			unusedSensorView.ItemTemplate = new DataTemplate(() =>
			{
				var cell = new ViewCell {View = AppHelpers.MakeSensorTraceListItemForUnused(L10n.Localize("Label_Add"), (s, e) => 
					{
						var tm = layout.BindingContext as ChartModel;
						if (tm != null)
						{
							var sensor = (s as View).BindingContext as UnusedSensorSeries;
							if (sensor != null)
							{
								tm.AddSensor(sensor.ChartTrace);
								//force relayout on the available sensors list
								doForceLayoutForListView(unusedsensorsList);
							}
						}
					}, (s, e) =>
					{
						// Renaming an available sensor is saved to the database at once, like the
						// rename on chart sensors.
						var model = (s as View).BindingContext as UnusedSensorSeries;
						using (var db = VelsavelApp.Current.OpenDbConnection())
						{
							model.ChartTrace.Profile.Name = e.NewTextValue;
							db.Save(model.ChartTrace.Profile);
						}
					})};
				return cell;
			});
            unusedsensorsList = unusedSensorView;
			unusedSensorView.SetBinding(ListView.ItemsSourceProperty, "UnusedSensorTraces");

			var staticName = new Entry{ TextColor = AppHelpers.FontColor, HorizontalOptions = LayoutOptions.FillAndExpand };
			var staticValue = new Entry { TextColor = AppHelpers.FontColor, HorizontalOptions = LayoutOptions.End , WidthRequest = 50 , Keyboard = Keyboard.Numeric};
			var addstaticsButton = new Button { Text = L10n.Localize("Label_AddWithUp"), Font = AppHelpers.FontItemButton, TextColor = Color.Blue, BackgroundColor = Color.Transparent, HorizontalOptions = LayoutOptions.End };
			ListView staticsList = null;
			// A static line needs a non-blank name and a value that parses as a double; both
			// entries are cleared only once the line is added to a bound model.
			addstaticsButton.Clicked += (s,e)=>
				{
					var name = staticName.Text;
					var valuestr = staticValue.Text;
					double value;
					if (!string.IsNullOrWhiteSpace(name) && double.TryParse(valuestr, out value))
					{
						// New static lines are always green.
						var staticmodel = new StaticChartTrace { Colour = "Green", Name = name, YValue = value };
						var tm = layout.BindingContext as ChartModel;
						if (tm != null)
						{
							tm.AddStaticLine(staticmodel);
							//clear entry
							staticName.Text = string.Empty;
							staticValue.Text = string.Empty;
							//force relayout on the static lines list
							doForceLayoutForListView(staticsList);
						}
					}
				};
			// Packs the name entry, value entry and add button on one row, laid out from the right
			// edge.
			var addStaticsView = new RelativeLayout { HeightRequest = 60 };
			addStaticsView.Padding = new Thickness(0, 0);
			// Name runs from 0 to 5 short of the value entry; in a 310-wide row the button sits at
			// 220, the value at 175 and the name is 170 wide.
			addStaticsView.Children.Add(staticName,
				Constraint.Constant(0),
				Constraint.Constant(5),
				Constraint.RelativeToView(staticValue, (parent, sibling) => 		{ return sibling.X - 5; })
			);
			addStaticsView.Children.Add(staticValue,
				Constraint.RelativeToView(addstaticsButton, (parent, sibling) => 	{ return sibling.X - 45; }),
				Constraint.Constant(5),
				Constraint.Constant(45)
			);
			addStaticsView.Children.Add(addstaticsButton,
				Constraint.RelativeToParent(parent => 								{ return parent.Width - 90; }),
				Constraint.Constant(5),
				Constraint.Constant(90)
			);
			//static lines
			var staticTracesView = new ExpandingListView();
			// The add row is this list's footer, so new lines are entered under the existing ones.
			staticTracesView.HorizontalOptions = LayoutOptions.Start;
			staticTracesView.Header = new Binding("Tag");
			staticTracesView.HeaderTemplate = new DataTemplate(() =>
			{
				return AppHelpers.MakeAreaHeading(L10n.Localize("Chart_LinesOnChart"), 40);
			});
			staticTracesView.Footer = new Binding("Tag");
			// The template returns the same addStaticsView instance each time it is used.
			staticTracesView.FooterTemplate = new DataTemplate(() =>
			{
				return addStaticsView;
			});
			staticTracesView.RowHeight = 60;
			staticTracesView.ItemTemplate = new DataTemplate(() =>
			{
				var cell = new ViewCell { View = AppHelpers.MakeStaticTraceListItem(L10n.Localize("Label_Remove"), (s, e) =>
					{
						var tm = layout.BindingContext as ChartModel;
						if (tm != null)
						{
							var staticcp = (s as View).BindingContext as IStaticLine;
							if (staticcp != null)
							{
								tm.RemoveStaticLine(staticcp.ChartTrace);
								//force relayout on the static lines list
								doForceLayoutForListView(staticsList);
							}
						}
					}, (sender, e) =>
					{
						// Renaming a static line edits its trace and passes it back to the model.
						var tm = layout.BindingContext as ChartModel;
						if (tm != null)
						{
							var staticcp = (sender as View).BindingContext as IStaticLine;
							if (staticcp != null)
							{
								staticcp.ChartTrace.Name = e.NewTextValue;
								tm.UpdateStaticLine(staticcp.ChartTrace);
							}
						}
					}, (sender, e) =>
					{
						// A new Y value is applied only when it parses and differs from the
						// current one; text such as "abc" is left without effect.
						var tm = layout.BindingContext as ChartModel;
						if (tm != null)
						{
							var staticcp = (sender as View).BindingContext as IStaticLine;
							double value = 0;
							if (staticcp != null && double.TryParse(e.NewTextValue, out value) && staticcp.ChartTrace.YValue != value)
							{
								staticcp.ChartTrace.YValue = value;
								tm.UpdateStaticLine(staticcp.ChartTrace);
							}
						}
					})};
				return cell;
			});
			staticsList = staticTracesView;
			staticTracesView.SetBinding(ListView.ItemsSourceProperty, "StaticLines");
			// Added in order: name, sensors on chart, static lines, then available sensors.
			layout.Children.Add(nameEntry);
			layout.Children.Add(sensorsList);
			layout.Children.Add(staticsList);
			layout.Children.Add(unusedsensorsList);
			return layout;
		}
		#endregion
		#region ChartModel methods

		/// <summary>
		/// Null when the plot holds the placeholder PlotModel or no model.
		/// </summary>
		private ChartModel GetCurrentModel()
		{
			return chartView.Model as ChartModel;
		}
		/// <summary>
		/// Builds a ChartModel for the given profile, or the first stored profile when cp is null,
		/// reading profile and sensors from the database. The current model is reused when it
		/// already shows the same profile Id and no reload is forced; if no profile is found the
		/// current model is returned, or a new empty one when there is none.
		/// </summary>
		private ChartModel LoadChartProfileToChartModel(ChartProfile cp = null, bool forceModelReload = false)
		{
			// The current model is the fallback result and, when reusable, the object that gets
			// refilled.
			var m = chartView.Model as ChartModel;
			using (var db = VelsavelApp.Current.OpenDbConnection())
			{
				// The profile is always re-read from this list, so a caller's copy that was
				// deleted from the database results in no profile.
				var list = GetChartList();
				if (cp == null)
				{
					cp = list.FirstOrDefault();
				}
				else
				{
					cp = list.FirstOrDefault(q => q.Id == cp.Id);
				}
				if (cp != null)
				{
					// A new model gets the app's unit converters and the data-updated handler; a
					// reused one keeps its own.
					if (forceModelReload || m == null || m.Profile == null || m.Profile.Id != cp.Id)
					{
						m = new ChartModel { IsSmallScreen = true };
						m.SetUnitConverters(VelsavelApp.Current.GetAppValueConverters());
						m.ChartDataUpdated += model_ChartDataUpdated;
					}
					m.Title = cp.Name;
					m.Profile = cp;
                    var latestDataTimestamp = DateTime.MinValue;
					
					//extract the data and pack it into a series for the chart to read

					var sensorProfiles = new List<SensorProfile>();
					// First pass loads each traced sensor's profile by Id; traces whose sensor row
					// no longer exists are skipped.
					foreach (var trace in cp.GetSensorTraces())
					{

						var sensor = db.Select<SensorProfile>(q => q.Id == trace.Id).FirstOrDefault();
                        if (sensor != null)
                        {
							sensorProfiles.Add(sensor);
                        }
					}

					// Create model trace objects
					var traces = new List<SensorChartTrace>();
					// Second pass keeps only sensors with a data type and tracks the newest
					// LatestDataTimeStamp among them.
					foreach (var trace in cp.GetSensorTraces())
					{

						var sensor = sensorProfiles.FirstOrDefault(q => q.Id == trace.Id);
						if (sensor != null && sensor.GetDataType() != null)
						{
							if (sensor.LatestDataTimeStamp.HasValue)
							{
								if (sensor.LatestDataTimeStamp.Value > latestDataTimestamp)
								{
									latestDataTimestamp = sensor.LatestDataTimeStamp.Value;
								}
							}
							traces.Add(new SensorChartTrace(trace, sensor));
						}
					}
					// Static lines are copied into new StaticChartTrace objects with name, value
					// and colour.
					foreach (var trace in cp.GetStaticTraces())
					{
						m.AddStaticLine(new StaticChartTrace { Name = trace.Name, YValue = trace.YValue, Colour = trace.Colour });
					}
					// Only when some sensor reported a timestamp is the range moved; otherwise the
					// model keeps its existing range.
					if (latestDataTimestamp > DateTime.MinValue)
					{
						// Server uses UTC always - no local time
						latestDataTimestamp.ToUniversalTime();
						// The stored time is marked as UTC and turned into local time; at UTC+2 a
						// stored 10:00 becomes 12:00 locally.
						latestDataTimestamp = DateTime.SpecifyKind(latestDataTimestamp, DateTimeKind.Utc).ToLocalTime();
						// Shows the seven days up to the newest reading across all traced sensors.
						m.SetXAxisRange(latestDataTimestamp.AddDays(-7), latestDataTimestamp);
					}
					m.AddSensors(traces);
				}
			}
            // Reached only when no profile was found and the plot had no ChartModel, so callers
            // always get a model.
            if (m == null)
            {
				m = new ChartModel { Title = L10n.Localize("Chart_EmptyChart") };
			}
			return m;
		}

		/// <summary>
		/// Called by a model when its data changes; stamps the time and redraws on the main thread.
		/// </summary>
		void model_ChartDataUpdated (object sender, EventArgs e)
		{
			Debug.Info("ChartPage ChartDataUpdated");
			lastChartDataUpdateTime = DateTime.Now;
			Device.BeginInvokeOnMainThread(() =>
			{
				RedrawChartView();
			}); 
		}

		/// <summary>
		/// Debounce state: the pending delay task, the quiet period in milliseconds and the time of
		/// the latest data update.
		/// </summary>
		Task lastChartDataUpdateTask;
		int lastChartDataUpdateTimeout = 250;
		DateTime lastChartDataUpdateTime = DateTime.MinValue;
		/// <summary>
		/// Waits 250 ms, then redraws only if no data update arrived in that time; an update at 0
		/// and another at 200 ms makes the check at 250 ms see 50 ms and wait again.
		/// </summary>
		private void StartChartDataUpdateTimer()
		{
			// At most one delay is pending; a call while it runs does nothing.
			if (lastChartDataUpdateTask != null && !lastChartDataUpdateTask.IsCompleted)
			{
				// Already have an update timer task queued
				return;
			}
			lastChartDataUpdateTask = Task.Delay(lastChartDataUpdateTimeout);
			lastChartDataUpdateTask.ContinueWith(t =>
				{
					var t1 = lastChartDataUpdateTime;
					// Recent update: restart the wait rather than draw now.
					if ((DateTime.Now - t1).TotalMilliseconds < lastChartDataUpdateTimeout)
					{
						StartChartDataUpdateTimer();

					}
					else
					{
						Device.BeginInvokeOnMainThread(() =>
						{
							RedrawChartView();
						});
					}
				});
		}

		#endregion
		private void LoadSensorsToChart()
		{
			SensorProfile sensor = null;
			using (var db = VelsavelApp.Current.OpenDbConnection())
			{
				sensor = db.Select<SensorProfile>().FirstOrDefault();
			}
			if (sensor != null)
			{
				var ct1 = new ChartProfileTrace{ Id = sensor.Id, Colour = "Blue" };
				var ct2 = new ChartProfileTrace { Id = sensor.Id, Colour = "Red" , DataIndex = 1};
				var t1 = new SensorChartTrace(ct1, sensor);
				var t2 = new SensorChartTrace(ct2, sensor);
			}
		}
		#region Layout methods

		protected override void LayoutChildren(double x, double y, double width, double height)
		{
			base.LayoutChildren(x, y, width, height);
		}

		/// <summary>
		/// Walks up from the element to the first ListView and forces layout on its parent chain,
		/// so a list whose item count changed gets resized in the scroll view.
		/// </summary>
		void doForceLayoutForListView(Element element)
		{
			while (element != null)
			{
				if (element is ListView)
				{
					if (element.Parent is Layout)
					{
						doForceLayout(element.Parent as Layout);
					}
					break;
				}
				element = element.Parent;
			}
		}
		/// <summary>
		/// Forces layout on this layout and then each Layout ancestor in turn, stopping at the
		/// first parent that is not a Layout.
		/// </summary>
		void doForceLayout (Layout parent)
		{
			parent.ForceLayout();

			if (parent.Parent != null && parent.Parent is Layout)
			{
				doForceLayout(parent.Parent as Layout);
			}

		}
		#endregion
		#region Export methods
		/// <summary>
		/// Writes the chart's sensor records between from and to into a temporary CSV and opens a
		/// mail composer with it attached; nothing happens without a ChartModel or when from is not
		/// before to.
		/// </summary>
		private void ExportChartToEmail(DateTime from, DateTime to)
		{
			var chartModel = chartView.Model as ChartModel;
			if (chartModel == null)
			{
				return;
			}
            // The share form always passes To plus one day, so with the pickers kept in order this
            // range is never empty.
            if (from >= to)
            {
                return;
            }
			//build the csv in memory
			//save to a temporary location
			//send
			
			var master = new SensorDataCollection();
			using (var db = VelsavelApp.Current.OpenDbConnection())
			{
				foreach (var t in chartModel.GetSensorTraces())
				{
					// Records are keyed by sensor profile, so two traces on the same sensor read
					// its records once.
					if (!master.Keys.Contains(t.Profile))
					{
						master.Add(t.Profile, db.ListSensorRecords(t.Profile, from, to, "Timestamp"));
					}
				}
			}

			var csv = new CSVExport(master) { SiteName = "Aquaflex Mobile", LocationName = chartModel.Title };

			var storagepath = AppHelpers.GetVelsavelIO(VelsavelApp.Current).GetTempPath();

			// The file name carries a timestamp down to the second so repeated exports get
			// different names.
			string fullpath = System.IO.Path.Combine(storagepath, string.Format("aquaflexemail{0}.csv", DateTime.Now.ToString("ddMMyyyyhhmmss")));
			Debug.WriteLine("Exporting to {0}", fullpath);
			using (Stream filestream = AppHelpers.GetVelsavelIO(VelsavelApp.Current).CreateFile(fullpath))
			{
				csv.WriteContents(filestream);
			}

			// Mail composition runs on the main thread; without an email service the file is
			// written but no mail is offered.
			Device.BeginInvokeOnMainThread(() =>
			{
				if (AppHelpers.GetEmailService(VelsavelApp.Current) != null)
				{
					AppHelpers.GetEmailService(VelsavelApp.Current).ComposeMail(null, "Aquaflex Mobile " + chartModel.Title, "The attached file contains data shared from Aquaflex Mobile", new string[] { fullpath }, async res =>
						{
							if (!res)
							{
								await AppHelpers.DisplayAlert(L10n.Localize("Chart_ExportEmailFailed"), L10n.Localize("Chart_ExportEmailFailedMessage"), L10n.Localize("Label_Ok"));
							}
							// After the composer reports back, a failure alert is shown if needed
							// and the file is removed five seconds later.
							await Task.Delay(5000);
							AppHelpers.GetVelsavelIO(VelsavelApp.Current).DeleteFile(fullpath);
						});
				}
			});
		}
		/// <summary>
		/// Same CSV building as the email export, but the file goes to the app storage path under
		/// the chart's title and a toast reports the path.
		/// </summary>
		private void ExportChartToFile(DateTime from, DateTime to)
		{
			var chartModel = chartView.Model as ChartModel;
			if (chartModel == null)
			{
				return;
			}
			if (from >= to)
			{
				return;
			}
			//build the csv in memory
			//save to storage

			var master = new SensorDataCollection();
			using (var db = VelsavelApp.Current.OpenDbConnection())
			{
				foreach (var t in chartModel.GetSensorTraces())
				{
					if (!master.Keys.Contains(t.Profile))
					{
						master.Add(t.Profile, db.ListSensorRecords(t.Profile, from, to, "Timestamp"));
					}
				}
			}

			var csv = new CSVExport(master) { SiteName = "Aquaflex Mobile", LocationName = chartModel.Title };

			// Logs each sensor's name, Uid, record count and data type for diagnosis.
			foreach (var kp in csv.GetSensorAndData())
			{
				Debug.WriteLine("CSVExport sensor: {0}:{1},{2},{3}", kp.Key.Name, kp.Key.Uid, kp.Value.Count, kp.Key.DataType);
			}

			// The file is named only after the chart title, so exporting the same chart twice uses
			// the same path.
			var storagepath = AppHelpers.GetVelsavelIO(VelsavelApp.Current).GetStoragePath();
			string fullpath = System.IO.Path.Combine(storagepath, string.Format("{0}.csv", chartModel.Title));
			Debug.WriteLine("Exporting to {0}", fullpath);
			using (Stream filestream = AppHelpers.GetVelsavelIO(VelsavelApp.Current).CreateFile(fullpath))
			{
				csv.WriteContents(filestream);
			}

			// The toast is skipped when no toast service is registered.
			if (ToastService != null)
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					ToastService.ShowMessage("Exported to " + fullpath);
				});
			}
		} 
		#endregion
	}
}
