/*
 * Builds and drives the settings screen of the mobile app, and uploads sensor data and charts to a
 * web service. The screen has two views: a scrolling page with unit pickers, the sensor list and a
 * clear-all button, and an upload view with login fields, per-sensor and per-chart toggles and a
 * progress bar. Login calls auth, which loads the toggle states into the model. Upload then runs
 * fullUpload on a background thread, which sends batches and records the upload state. That state
 * is kept as UploaderProfileItem rows: kind 1 for sensors, keyed by sensor profile id, and kind 2
 * for charts, keyed by chart name. Work off the UI thread is posted back with
 * Device.BeginInvokeOnMainThread before it touches controls or bound collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velsavel.Data.Types;
using Velsavel.Data;
using Xamarin.Forms;
using Xamarin.Velsavel.Controls;
using Velsavel.Products.AquaflexApp.Models;
using Velsavel.WebAPI.Version1;
using Xamarin.Velsavel;
using System.Threading.Tasks;
using ServiceStack.Text;

namespace Velsavel.Products.AquaflexApp.Views
{
    /// <summary>
    /// Page whose bindings read from the SettingsModel assigned to Model. The "Sensors",
    /// "ChartUploaders" and unit bindings only resolve once that model is set.
    /// </summary>
    public class SettingsPageLayout : PageLayout
    {
        /// <summary>
        /// Builds the whole page up front. The two unit dictionaries must exist before
        /// InitSettingsLayout reads their keys. The order of the Init calls sets the top-to-bottom
        /// order of the sections inside the shared layout.
        /// </summary>
        public SettingsPageLayout ()
            : base (L10n.Localize ("Title_Settings"), AppHelpers.GetImageSource ("Velsavel.Products.AquaflexApp.Images.gearicon128.png"))
        {
            // The back item is turned on only while the upload view is shown, by OnUploadTapped,
            // and turned off again by OnBackTapped.
            backIcon = this.AddMenuItem ("Back", AppHelpers.GetImageSource ("Velsavel.Products.AquaflexApp.Images.iconBack64.png"), false, m => {
                OnBackTapped (this, new EventArgs ());
            });
            // Maps each option's display name to its unit value. The pickers list the names, and
            // the bound model stores the unit value.
            temperatureUnitOptions = ValueUnitOptions.TemperatureUnitOptions.ToDictionary (q => q.Name, q => q.Unit);
            rainfallUnitOptions = ValueUnitOptions.RainfallUnitOptions.ToDictionary (q => q.Name, q => q.Unit);

            // One ScrollWrapLayout is kept in two fields: scrollLayout, typed as ScrollView, is
            // what ShowView displays, and layout is where every section is added as a child.
            scrollLayout = layout = new ScrollWrapLayout {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };
            InitSettingsLayout ();
            InitSensorListLayout ();
            InitRemoveAllLayout ();
            InitUploadLayout ();
            ShowView (scrollLayout);
        }

        public SettingsModel Model {
            get => model;
            // Setting the model also makes it the BindingContext, so every binding on this page is
            // re-pointed at it.
            set {
                model = value;
                BindingContext = model;
                RefreshSensorList ();
            }
        }
        /// <summary>
        /// The sensor list is reloaded on a worker thread each time the page is shown, so the
        /// database read does not block the UI. Model must already be set, because UpdateSensorList
        /// dereferences it.
        /// </summary>
        public override void OnShow ()
        {
            base.OnShow ();
            Task.Run (() => { UpdateSensorList (); });
        }
        /// <summary>
        /// Runs off the main thread. It reads all sensor profiles, decides whether the bound
        /// collection differs from them, and posts either a full rebuild or just a relayout to the
        /// main thread.
        /// </summary>
        public void UpdateSensorList ()
        {
            List<SensorProfile> profiles;
            using (var db = VelsavelApp.Current.OpenDbConnection ()) {
                profiles = db.Select<SensorProfile> ();
            }
            bool update = false;

            // A count mismatch is enough to rebuild. With equal counts, a rebuild is needed if any
            // database profile id is missing from the model. For example, model ids {1,2} against
            // database ids {1,3} triggers a rebuild.
            if (model.Sensors.Count != profiles.Count) {
                update = true;
            } else {
                foreach (var profile in profiles) {
                    var item = model.Sensors.FirstOrDefault (q => q.Profile.Id == profile.Id);
                    if (item == null) {
                        update = true;
                    }
                }
            }
            if (update) {
                // The bound ObservableCollection-style list must be changed on the main thread. It
                // is cleared and refilled from the profiles, so any state held on existing
                // SensorModel items is replaced.
                Device.BeginInvokeOnMainThread (() => {
                    model.Sensors.Clear ();
                    foreach (var profile in profiles) {
                        model.Sensors.Add (new SensorModel { Name = profile.Name, Serial = profile.Uid, Profile = profile });
                    }

                    // Both containers are forced to lay out again, because the expanding list can
                    // change height when rows are added or removed.
                    this.layout.ForceLayout ();
                    this.scrollLayout.ForceLayout ();
                });
            }else{
                Device.BeginInvokeOnMainThread (() => {
                   this.layout.ForceLayout ();
                    this.scrollLayout.ForceLayout ();
                });
            }
        }
        /// <summary>
        /// Adds the red clear-all button between two dividers. It reuses the settingsLayout field,
        /// so after construction that field refers to this section's stack rather than the units
        /// section.
        /// </summary>
        void InitRemoveAllLayout ()
        {
            var v = settingsLayout = new StackLayout {
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Vertical,
                Padding = 10
            };
            // The confirm dialog and the database wipe happen in OnClearDatabase.
            var clearButton = AppHelpers.MakeSettingButtonRedItem (L10n.Localize ("Settings_ClearSensorsLabel", null), L10n.Localize ("Settings_ClearSensorsDescription", null), L10n.Localize ("Label_Clear", null), OnClearDatabase);
            settingsLayout.Children.Add (AppHelpers.MakeDivider ());
            settingsLayout.Children.Add (clearButton);
            settingsLayout.Children.Add (AppHelpers.MakeDivider ());

            layout.Children.Add (settingsLayout);
        }
        Dictionary<string, string> rainfallUnitOptions;
        Dictionary<string, string> temperatureUnitOptions;
        /// <summary>
        /// Builds the units section: two pickers bound two-way to the model's TemperatureUnits and
        /// RainfallUnits, plus the entry point to the upload view.
        /// </summary>
        void InitSettingsLayout ()
        {
            var v = settingsLayout = new StackLayout {
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Vertical,
                Padding = 10
            };
            // The converter is built from the name-to-unit dictionary, so the picker can show the
            // option name while the model keeps the unit value. The change handler is empty
            // because the two-way binding carries the value.
            var temperatureUnitsButton = AppHelpers.MakeSettingPickerItem (L10n.Localize ("Settings_TemperatureUnits", null), "", temperatureUnitOptions.Keys, new Binding ("TemperatureUnits", BindingMode.TwoWay, converter: new DictionaryValueToKeyConverter<string, string> (temperatureUnitOptions)), (s, e) => { 
            },150);
            var rainfallUnitsButton = AppHelpers.MakeSettingPickerItem (L10n.Localize ("Settings_RainfallUnits", null), "", rainfallUnitOptions.Keys, new Binding ("RainfallUnits", BindingMode.TwoWay, converter: new DictionaryValueToKeyConverter<string, string> (rainfallUnitOptions)),  (s, e) => { 
            },150);

            // This button does not upload anything itself. OnUploadTapped only switches to the
            // login form of the upload view.
            var uploadCloudButton = AppHelpers.MakeSettingButtonRedItem ("Upload to the Cloud", "Upload the sensor data and charts to the cloud server.", "Upload", OnUploadTapped);
            
            settingsLayout.Children.Add (temperatureUnitsButton);
            settingsLayout.Children.Add (rainfallUnitsButton);
            // The cloud upload entry and its dividers are added only when the current culture name
            // does not contain "zh-". For those locales, the upload view cannot be reached from
            // this page.
            if (!L10n.LocaleCulture.Name.Contains ("zh-")) {
                settingsLayout.Children.Add (AppHelpers.MakeDivider ());
                settingsLayout.Children.Add (uploadCloudButton);
                settingsLayout.Children.Add (AppHelpers.MakeDivider ());
            }

            layout.Children.Add (settingsLayout);
        }

        /// <summary>
        /// Adds the editable sensor list bound to the model's Sensors collection. Each row offers
        /// delete and inline rename.
        /// </summary>
        void InitSensorListLayout ()
        {
            var sensorList = new ExpandingListView () {
                
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.Start,

                RowHeight = 70,
                HasUnevenRows = false,
                Header = new Binding ("Tag"),
                HeaderTemplate = new DataTemplate (() => AppHelpers.MakeAreaHeading (L10n.Localize ("Settings_SensorsHeading"), 40)),
                ItemTemplate = new DataTemplate (() => {
                    return new ViewCell {
                        View = AppHelpers.MakeSensorModelListItem(
                            L10n.Localize ("Label_Delete"), 
                            (s, e) => {
                                // Handlers recover the row's SensorModel from the sender's
                                // BindingContext. If the cast fails, the event is ignored.
                                var model = (s as VisualElement).BindingContext as SensorModel;
                                if (model != null) {
                                    OnDeleteSensor (s, e, model);
                                }
                            }, 
                            (s, e) => {
                                var model = (s as VisualElement).BindingContext as SensorModel;
                                if (model != null) {
                                    
                                    // The rename is written to the database on every text change
                                    // event, not only when editing ends. Both the display model
                                    // and its profile get the new name before the profile is
                                    // saved.
                                    using (var db = VelsavelApp.Current.OpenDbConnection ()) {
                                        model.Name = e.NewTextValue;
                                        model.Profile.Name = e.NewTextValue;
                                        db.Save (model.Profile);
                                    }
                                }
                            }
                        )
                    };
                })
            };
            sensorList.SetBinding (ListView.ItemsSourceProperty, "Sensors");

            layout.Children.Add (sensorList);
        }
        /// <summary>
        /// Controls of the upload view. All start hidden; showLogin, showUploaderList and their
        /// hide counterparts switch them between the login stage and the upload stage.
        /// </summary>
        Entry userName;
        Entry password;
        Label loginMessage;
        Label loginError;
        Label connectingMessage;
        ActivityIndicator connectingCircle;
        Button loginButton;
        Button uploadToCloudButton;
        ExpandingListView uploaderSensorList;
        ExpandingListView uploaderChartList;
        Label uploadError;
        Label progressLabel;
        ProgressBar uploadProgressBar;
        /// <summary>
        /// Creates the upload view's controls and wires the login and upload buttons. It then
        /// stacks everything in uploadlayout, in the order it appears on screen when visible.
        /// </summary>
        void InitUploadLayout()
        {
            userName = new Entry {
                Placeholder = "User Name",
                TextColor = AppHelpers.FontColor,
                BackgroundColor = Color.White,
                IsVisible = false
            };
            
           

            password = new Entry {
                Placeholder = "Password",
                IsPassword = true,
                TextColor = AppHelpers.FontColor,
                BackgroundColor = Color.White,
                IsVisible = false
            };


            // The message asks for credentials and for Wi-Fi use. The upload sends every enabled
            // sensor's records since its last uploaded time, which can be large.
            loginMessage = new Label { Text = "Please enter Fieldlink Services credentials in order to upload the data. Please make sure that you are connected to the internet via WiFi, this process will consume a lot of data.", FontSize = AppHelpers.FontSizeBody, HorizontalOptions = LayoutOptions.Center, IsVisible = false };

            loginError = new Label { Text = "Login Error.", FontSize = AppHelpers.FontSizeBody, TextColor = Color.Red, HorizontalOptions = LayoutOptions.Center, IsVisible = false };

            // This text is the prefix that addUploadError appends to, and clearUploadError
            // restores it.
            uploadError = new Label { Text = "Uploader Error", FontSize = AppHelpers.FontSizeBody, TextColor = Color.Red, HorizontalOptions = LayoutOptions.Center, IsVisible = false };

            progressLabel = new Label { Text = "Progress", FontSize = AppHelpers.FontSizeBody, TextColor = Color.Black, HorizontalOptions = LayoutOptions.Start, IsVisible = false };

            uploadProgressBar = new ProgressBar() { Progress = 0, IsVisible = false };

            loginButton = new Button {
                Text = "Login",
                TextColor = Color.White,
                BackgroundColor = Color.Blue,
                FontSize = AppHelpers.FontSizeButtonText,
                BorderWidth = 0,
                IsVisible = false
            };
            loginButton.Clicked += (s, e) => {
                OnLoginClicked (s, e);
            };

            uploadToCloudButton = new Button {
                Text = "Upload to the Cloud",
                TextColor = Color.White,
                BackgroundColor = Color.Blue,
                FontSize = AppHelpers.FontSizeButtonText,
                BorderWidth = 0,
                IsVisible = false
            };
            uploadToCloudButton.Clicked += (s, e) => {
                OnUploadToCloudClicked (s, e);
            };
            connectingMessage = new Label { Text = "Connecting...", FontSize = AppHelpers.FontSizeBody, HorizontalOptions = LayoutOptions.Center, IsVisible = false };
            connectingCircle = new ActivityIndicator { Color = Color.Blue, IsRunning = true, HorizontalOptions = LayoutOptions.Center, IsVisible = false };

            // Rows bind to the sensor's name, profile, serial, last uploaded time, upload toggle
            // and touch flag. Setting IsTouchEnabled on the items locks the toggles during an
            // upload.
            uploaderSensorList = new ExpandingListView() {
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                IsVisible = false,
                RowHeight = 63,
                HasUnevenRows = false,
                Header = new Binding ("Tag"),
                HeaderTemplate = new DataTemplate (() => AppHelpers.MakeAreaHeading (L10n.Localize ("Settings_SensorsHeading"), 40)),
                
                ItemTemplate = new DataTemplate (() => {
                    return new ViewCell {
                        View = AppHelpers.MakeBindedSensorUploaderListItem("Name", "Profile", "Profile.Uid", "UploadedTimeStamp", "IsUploadEnabled", "IsTouchEnabled"),
                    };
                })
            };
            uploaderSensorList.SetBinding (ListView.ItemsSourceProperty, "Sensors");

            // Bound to ChartUploaders, which updateUploaders fills only after a login attempt.
            uploaderChartList = new ExpandingListView() {
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                IsVisible = false,
                RowHeight = 40,
                HasUnevenRows = false,
                Header = new Binding ("Tag"),
                HeaderTemplate = new DataTemplate (() => AppHelpers.MakeAreaHeading ("Charts", 40)),
                ItemTemplate = new DataTemplate (() => {
                    return new ViewCell {
                        View = AppHelpers.MakeBindedChartUploaderListItem("ChartProfile.Name", "IsUploadEnabled", "IsTouchEnabled"),
                    };
                })
            };
            uploaderChartList.SetBinding (ListView.ItemsSourceProperty, "ChartUploaders");

            uploadlayout = new ScrollWrapLayout {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            uploadlayout.Children.Add (loginMessage);
            uploadlayout.Children.Add (userName);
            uploadlayout.Children.Add (password);
            uploadlayout.Children.Add (loginButton);
            uploadlayout.Children.Add (connectingMessage);
            uploadlayout.Children.Add (loginError);
            uploadlayout.Children.Add (uploadError);
            uploadlayout.Children.Add (connectingCircle);
            uploadlayout.Children.Add (progressLabel);
            uploadlayout.Children.Add (uploadProgressBar);
            uploadlayout.Children.Add (uploadToCloudButton);
            uploadlayout.Children.Add (uploaderChartList);
            uploadlayout.Children.Add (uploaderSensorList);
            

            // The upload view is also added as a child of the main layout, where its controls stay
            // hidden until showLogin or showUploaderList makes them visible.
            layout.Children.Add (uploadlayout);
        }

        void RefreshSensorList ()
        {
        }
        void OnEditSensor (object sender, EventArgs args, SensorModel sensor)
        {
        }
        /// <summary>
        /// A blank or whitespace-only new name is rejected by writing the old name back into the
        /// event args. Otherwise the model and the stored profile are renamed and saved.
        /// </summary>
        void OnEditDoneSensor (object sender, EditItemDoneEventArgs args, SensorModel sensor)
        {
            if (string.IsNullOrWhiteSpace (args.New)) {
                args.New = args.Old;
            } else {
                using (var db = VelsavelApp.Current.OpenDbConnection ()) {
                    sensor.Name = args.New;
                    sensor.Profile.Name = args.New;
                    db.Save (sensor.Profile);
                }
            }
        }

        /// <summary>
        /// Only runs after the user confirms. The sensor is removed from the bound list first so
        /// the UI updates, then its profile is deleted. The removed profile is broadcast in a
        /// one-element array so other screens can drop it.
        /// </summary>
        async void OnDeleteSensor (object sender, EventArgs args, SensorModel sensor)
        {
            if (await AppHelpers.DisplayAlert (L10n.Localize ("Settings_AlertDelete"), L10n.Localize ("Settings_AlertDeleteMessage"), L10n.Localize ("Label_Clear"), L10n.Localize ("Label_Cancel"))) {
                Model.Sensors.Remove (sensor);
                scrollLayout.ForceLayout ();
                layout.ForceLayout ();
                using (var db = VelsavelApp.Current.OpenDbConnection ()) {
                    db.DeleteSensorProfile (sensor.Profile);
                }
                Mobile.AppMessaging.Send("SensorProfilesRemoved", new SensorProfile[] { sensor.Profile });
            }
        }
        /// <summary>
        /// Shows the connecting indicator while credentials are checked. A null or empty auth
        /// string counts as a failed login, just like a thrown exception, and its message is
        /// appended to the error label.
        /// </summary>
        async void OnLoginClicked (object sender, EventArgs args)
        {
            connectingMessage.IsVisible = true;
            connectingCircle.IsVisible = true;
            try {
                
                await auth(userName.Text, password.Text);
                if (String.IsNullOrEmpty(this.authString)) throw new Exception("Empty Auth String.");
                // Only a successful login reveals the toggles and sets isLoggedIn. That flag later
                // makes OnBackTapped persist the toggle states.
                showUploaderList ();
                this.isLoggedIn = true;
            } catch (Exception ex) {
                loginError.Text = "Login Error. " + ex.Message;
                loginError.IsVisible = true;
            }

            connectingMessage.IsVisible = false;
            connectingCircle.IsVisible = false;
        }
        /// <summary>
        /// Locks the toggles, the upload button and the back item while fullUpload runs, and
        /// restores them all afterwards.
        /// </summary>
        async void OnUploadToCloudClicked (object sender, EventArgs args)
        {
            
            // do upload
            connectingCircle.IsVisible = true;
            isUploading = true;
            disableTouchOnUploaderList();

            Device.BeginInvokeOnMainThread (() => {
                uploadToCloudButton.IsEnabled = false;
                backIcon.IsActive = false;
            });
            try {
                // fullUpload reports its failures through addUploadError rather than throwing, so
                // the completion alert is shown even when some sensors or charts failed. The
                // accumulated errors stay visible in the error label.
                await fullUpload();
                await AppHelpers.DisplayAlert("Complete", "Upload Complete", L10n.Localize ("Label_Ok"));
            } catch (Exception ex) {
                addUploadError(ex.Message);
            }
            // Cleanup runs after either outcome because both paths fall through to here. Without
            // it, the back item and toggles would stay disabled.
            hideProgress();
            isUploading = false;
            enableTouchOnUploaderList();
            connectingCircle.IsVisible = false;
            uploadToCloudButton.IsEnabled = true;
            backIcon.IsActive = true;

        }

        /// <summary>
        /// Works in three phases on a worker thread. First, for each sensor it gathers records and
        /// writes its kind 1 row. Second, it sends each sensor's records in batches, with progress
        /// from 0 to 90 percent. Third, it sends each enabled chart, with progress from 90 to 100.
        /// saveUploaders then writes the final toggle and timestamp state.
        /// </summary>
        private Task fullUpload()
        {
            return Task.Run(() => {
                try{
                    var collection = new SensorDataCollection();

                    using (var db = VelsavelApp.Current.OpenDbConnection ()) {
                        foreach(SensorModel sensor in this.model.Sensors){

                            // Only enabled sensors contribute records. ListSensorRecords is given
                            // the last uploaded time so that only newer records are collected.
                            if(sensor.IsUploadEnabled){
                                collection.Add(sensor.Profile, db.ListSensorRecords(sensor.Profile, sensor.UploadedTimeStamp));
                            }

                            // Every sensor, enabled or not, gets its kind 1 row created or updated
                            // here. The lookup loads all rows and matches on sensor profile id
                            // alone.
                            var profile = db.Select<UploaderProfileItem>().FirstOrDefault( q => q.SensorProfileId == sensor.Profile.Id );
                            if(profile == null)
                            {

                                db.Save(new UploaderProfileItem{
                                    UploaderProfileId = 1,
                                    Enabled = sensor.IsUploadEnabled,
                                    SensorUid = sensor.Profile.Uid,
                                    SensorProfileId = sensor.Profile.Id,
                                    LatestTimestamp = sensor.UploadedTimeStamp.ToSensorDataTimestampUtc()
                                });
                            }else{
                                profile.Enabled = sensor.IsUploadEnabled;
                                profile.LatestTimestamp = sensor.UploadedTimeStamp.ToSensorDataTimestampUtc();
                                db.Save(profile);
                            }
                        }
                    }

                    try{
                        // The auth string comes from the last login. OnUploadTapped clears it, so
                        // a new login is needed each time the upload view is opened.
                        if(String.IsNullOrEmpty(this.authString)) throw new Exception("Empty Auth String.");
                        using (var api = new WebApiServiceClient(this.authString)) {


                            int currSensor = 0;
                            int totalSensors = collection.Count;
                            int currChart = 0;
                            int totalCharts = this.model.ChartUploaders.Count;
                            // The collection holds only enabled sensors, so totalSensors counts
                            // those. When it is zero, this loop does not run and no division by it
                            // happens.
                            foreach (var item in collection) {

                                int batchCount = 0;
                                int dataCount =0;
                                const int batchSize = 500;
                                var profile = item.Key;
                                var allSensorData = item.Value.ToArray();
                                dataCount = item.Value.Count;

                                // Each sensor gets an equal share of the first 90 percent. With 3
                                // sensors, the second sensor (currSensor 1) starts at 1 × 90 / 3 =
                                // 30.
                                double overallProgress = currSensor * 90.0 / totalSensors;

                                updateProgress(overallProgress,profile.Name);

                                // Sends records in slices of at most 500, advancing batchCount by
                                // the slice size. An empty record list produces an empty first
                                // slice and leaves through the break below.
                                do {
                                    var data = allSensorData.Skip(batchCount).Take(batchSize).Select(q => q.ToDataValues()).ToList();
                                    
                                    batchCount += data.Count;
                                    try{
                                        if (data.Count > 0) {
                                            api.uploadPartialData(profile, data);
                                        } else {
                                            break;
                                        }

                                        // The first value of the last record's data values is
                                        // taken as that batch's timestamp. Values below the fixed
                                        // floor 1262304000 are raised to it.
                                        int latestSensorTimestamp = (int)data.Last()[0];
                                        latestSensorTimestamp = latestSensorTimestamp < 1262304000 ? 1262304000 : latestSensorTimestamp;

                                        // Progress inside a sensor is its base plus the fraction
                                        // sent times its share. For example, with 3 sensors, base
                                        // 30, and 500 of 1000 records sent: 30 + 0.5 × 30 = 45.
                                        double progress = overallProgress + ((batchCount * 1.0 / dataCount) * (90.0/totalSensors));
                                        updateProgress(progress, profile.Name + "  " + latestSensorTimestamp.FromSensorDataTimestampUtc().ToString("yyyy/MM/dd"));
                                        // The in-memory sensor and its kind 1 row are both moved
                                        // to the batch's timestamp after each successful batch. An
                                        // upload cut short can then resume after the last batch
                                        // that was sent.
                                        var updatedSensor = this.model.Sensors.FirstOrDefault(q=>q.Profile.Uid == profile.Uid);
                                        if(updatedSensor != null){
                                            updatedSensor.UploadedTimeStamp = latestSensorTimestamp.FromSensorDataTimestampUtc();
                                        }

                                       
                                        using (var db = VelsavelApp.Current.OpenDbConnection ()) {
                                            var profileItem = db.Select<UploaderProfileItem>().FirstOrDefault( q => q.SensorProfileId == profile.Id );
                                            if(profileItem == null)
                                            {
                                                db.Save(new UploaderProfileItem{
                                                    UploaderProfileId = 1,
                                                    Enabled = true,
                                                    SensorUid = profile.Uid,
                                                    SensorProfileId = profile.Id,
                                                    LatestTimestamp = latestSensorTimestamp
                                                });
                                            }else{
                                                profileItem.Enabled = true;
                                                profileItem.LatestTimestamp = latestSensorTimestamp;
                                                db.Save(profileItem);
                                            }

                                        }


                                    }catch(Exception ex){
                                        addUploadError("Sensor " + profile.Name + " " +  ex.Message);
                                        break;
                                    }
                                
                                } while (batchCount < dataCount);

                                currSensor++;
                            }

                            // Every chart advances currChart, whether or not it is enabled, so
                            // progress steps by chart. With 2 charts, the second chart starts at 1
                            // × 10 / 2 + 90 = 95.
                            foreach (var cUploader in model.ChartUploaders) {
                                if (cUploader.IsUploadEnabled) {
                                    try {
                                        updateProgress(((currChart * 10.0 / totalCharts) + 90), cUploader.ChartProfile.Name);
                                        // Trace lists are stored as JSON text on the chart
                                        // profile. A null result is replaced with an empty list so
                                        // the colour pass and the upload always get a list.
                                        var sensorInfo = JsonSerializer.DeserializeFromString<List<ChartProfileTrace>>(cUploader.ChartProfile.SensorTracesInfo);
                                        var staticInfo = JsonSerializer.DeserializeFromString<List<ChartProfileStaticTrace>>(cUploader.ChartProfile.StaticTracesInfo);

                                        if (sensorInfo == null) {
                                            sensorInfo = new List<ChartProfileTrace>();
                                        }
                                        if (staticInfo == null) {
                                            staticInfo = new List<ChartProfileStaticTrace>();
                                        }
                                        // Colours are normalised to #RRGGBB hex before sending.
                                        // correctColour replaces names and invalid values in
                                        // place.
                                        foreach (var t in sensorInfo) {
                                            correctColour(t);
                                        }
                                        foreach (var t in staticInfo) {
                                            correctColour(t);
                                        }

                                        api.uploadchart(cUploader.ChartProfile.Name, 
                                            sensorInfo, 
                                            staticInfo
                                            );

                                    } catch (Exception ex) {
                                        // A chart failure records an error and breaks out of the
                                        // whole chart loop. The remaining charts are neither sent
                                        // nor written as kind 2 rows in this pass.
                                        addUploadError("Chart " + cUploader.ChartProfile.Name + " " + ex.Message);
                                        break;
                                    }

                                }
                                // Each chart's kind 2 row is matched by chart name stored in
                                // PortableUid. It is created or has its Enabled flag updated even
                                // when the chart was disabled and not sent.
                                using (var db = VelsavelApp.Current.OpenDbConnection ()) {
                                    var profileItem = db.Select<UploaderProfileItem>().FirstOrDefault( q => (q.PortableUid == cUploader.ChartProfile.Name && q.UploaderProfileId == 2));
                                    if(profileItem == null)
                                    {
                                        db.Save(new UploaderProfileItem{
                                            UploaderProfileId = 2,
                                            Enabled = cUploader.IsUploadEnabled,
                                            SensorUid = null,
                                            SensorProfileId = null,
                                            LatestTimestamp = null,
                                            StationProfileId = cUploader.ChartProfile.Id,
                                            PortableUid = cUploader.ChartProfile.Name
                                        });
                                    }else{
                                        profileItem.Enabled = cUploader.IsUploadEnabled;
                                        db.Save(profileItem);
                                    }
                                }
                                currChart++;
                            }
                        }
                    }catch(Exception ex){
                        addUploadError(ex.Message);
                    }

                    // Runs whether or not the web phase succeeded, so toggle changes and any
                    // timestamps advanced by successful batches are kept.
                    saveUploaders();

                }catch(Exception ex){
                    addUploadError(ex.Message);
                }
            });
        }

        /// <summary>
        /// Clears IsTouchEnabled on every sensor and chart item, which the uploader row templates
        /// are bound to, so toggles cannot change mid-upload.
        /// </summary>
        private void disableTouchOnUploaderList(){

            foreach (var sensorModel in this.model.Sensors) {
                sensorModel.IsTouchEnabled = false;
            }
            foreach (var chartModel in this.model.ChartUploaders) {
                chartModel.IsTouchEnabled = false;
            }
        }
        private void enableTouchOnUploaderList(){
            foreach (var sensorModel in this.model.Sensors) {
                sensorModel.IsTouchEnabled = true;
            }
            foreach (var chartModel in this.model.ChartUploaders) {
                chartModel.IsTouchEnabled = true;
            }
        }

        /// <summary>
        /// Messages accumulate rather than replace. For example, after one sensor failure the label
        /// reads "Uploader Error; Sensor A &lt;message&gt;". It is posted to the main thread
        /// because fullUpload calls it from a worker.
        /// </summary>
        private void addUploadError(String errorMessage){
            Device.BeginInvokeOnMainThread (() => {
                uploadError.Text = uploadError.Text + "; " + errorMessage;
                uploadError.IsVisible = true;
            });
        }
        /// <summary>
        /// Restores the base text so later errors start a fresh list.
        /// </summary>
        private void clearUploadError(){
            Device.BeginInvokeOnMainThread (() => {
                uploadError.Text = "Uploader Error";
                uploadError.IsVisible = false;
            });
        }
        /// <summary>
        /// Takes progress as a percentage from 0 to 100. The label shows one decimal and the bar
        /// takes a fraction, so 45 becomes "45.0% name" and a bar value of 0.45.
        /// </summary>
        private void updateProgress(double progress, String progressMsg){

            Device.BeginInvokeOnMainThread (() => {
                progressLabel.Text = String.Format("{0:0.0}% {1}", progress, progressMsg);
                progressLabel.IsVisible = true;
                uploadProgressBar.Progress = progress/100;
                uploadProgressBar.IsVisible = true;
            }); 
        }
        private void hideProgress(){
            Device.BeginInvokeOnMainThread (() => {
                progressLabel.Text = "Progress";
                progressLabel.IsVisible = false;
                uploadProgressBar.Progress = 0;
                uploadProgressBar.IsVisible = false;
            }); 

        }


        /// <summary>
        /// Runs the login on a worker thread and stores the returned auth string for fullUpload. It
        /// also posts updateUploaders to the main thread without waiting for it, so the toggle
        /// lists are being filled while the credentials are checked.
        /// </summary>
        private Task auth (string username, string password)
        {
            return Task.Run (() => {
                using (var api = new WebApiServiceClient ()) {
                    Device.BeginInvokeOnMainThread (() => {
                        this.updateUploaders();
                    });
                    this.authString = api.VelsavelAuth(username, password);
                }
            });
        }
        /// <summary>
        /// Loads the saved upload state into the model. Each sensor gets its toggle and last
        /// uploaded time from its kind 1 row. ChartUploaders is rebuilt from the stored chart
        /// profiles with their kind 2 toggles. Rows that are missing are created enabled.
        /// </summary>
        private void updateUploaders()
        {
            //Get old data
            List<UploaderProfileItem> profiles;
            List<Velsavel.Data.Types.ChartProfile> chartProfiles;
            using (var db = VelsavelApp.Current.OpenDbConnection ()) {
                profiles = db.Select<UploaderProfileItem> ();
                chartProfiles = db.Select<Velsavel.Data.Types.ChartProfile>();
            }

            foreach (var sensor in model.Sensors) {

                sensor.IsTouchEnabled = true;
                // Here the lookup requires both the sensor profile id and kind 1. fullUpload and
                // saveUploaders match on profile id alone.
                var profile = profiles.FirstOrDefault(q => q.SensorProfileId == sensor.Profile.Id && q.UploaderProfileId == 1);
                //add missing profiles.
                if (profile == null) {
                    // A sensor with no row starts enabled from a fixed fallback time, so its first
                    // upload includes records after that time. Its new row has no timestamp yet.
                    sensor.IsUploadEnabled = true;
                    sensor.UploadedTimeStamp = new DateTime(2010, 1, 2);
                    using (var db = VelsavelApp.Current.OpenDbConnection ()) {
                        db.Save (new UploaderProfileItem { 
                            UploaderProfileId = 1, 
                            Enabled = true, 
                            SensorUid = sensor.Profile.Uid, 
                            SensorProfileId = sensor.Profile.Id,
                            LatestTimestamp = null
                        });
                    }
                }else{
                    sensor.IsUploadEnabled = profile.Enabled;
                    var latestTimestamp = profile.LatestTimestamp;
                    {
                        // A missing timestamp counts as 0. Any value below the floor 1262304000 is
                        // replaced with a fixed fallback DateTime; otherwise the stored value is
                        // converted.
                        var timestamp = latestTimestamp.HasValue ? latestTimestamp.GetValueOrDefault () : 0;
                        sensor.UploadedTimeStamp = timestamp < 1262304000 ? new DateTime(2010, 1, 3) : timestamp.FromSensorDataTimestampUtc();
                    }
                }
            }

            // Clearing first means the chart list always reflects the database. chartNameExists
            // skips a profile whose name is already listed, so only the first chart of each name
            // appears.
            model.ChartUploaders.Clear ();
            foreach (var chartProfile in chartProfiles) {
                bool isEnabled = true;
                if (!(chartNameExists (chartProfile.Name))) {
                    
                    // Chart rows are kind 2 and keyed by chart name in PortableUid, not by chart
                    // profile id. Renaming a chart therefore gives it a fresh enabled row.
                    var profile = profiles.FirstOrDefault(q => (q.PortableUid == chartProfile.Name && q.UploaderProfileId == 2));
                    //add missing profiles.
                    if (profile == null) {
                        using (var db = VelsavelApp.Current.OpenDbConnection ()) {
                            db.Save (new UploaderProfileItem { 
                                UploaderProfileId = 2,
                                Enabled = true, 
                                SensorUid = null, 
                                SensorProfileId = null, 
                                LatestTimestamp = null ,
                                StationProfileId = chartProfile.Id,
                                PortableUid = chartProfile.Name
                            });
                        }
                    }else{
                        isEnabled = profile.Enabled;
                    }
                    model.ChartUploaders.Add (new ChartNUploadProfile { 
                        IsUploadEnabled = isEnabled,
                        IsTouchEnabled = true,
                        ChartProfile = chartProfile
                   });
                }
            }
        }


        /// <summary>
        /// Linear scan over the current chart list using exact, case-sensitive name equality.
        /// </summary>
        private bool chartNameExists(string name){
            foreach (var chartModel in model.ChartUploaders) {
                if (chartModel.ChartProfile.Name == name) {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Writes the model's current toggles and sensor timestamps back to the uploader rows,
        /// inserting any that are missing. OnBackTapped calls it after a login, and fullUpload
        /// calls it at the end.
        /// </summary>
        private void saveUploaders()
        {
            using (var db = VelsavelApp.Current.OpenDbConnection ()) {
                var profiles = db.Select<UploaderProfileItem> ();
                foreach (var sensor in model.Sensors) {
                    // Matches on sensor profile id only, without checking the kind.
                    var profile = profiles.FirstOrDefault(q => q.SensorProfileId == sensor.Profile.Id);
                    //add missing profiles.
                    if (profile == null) {
                        db.Save (new UploaderProfileItem { 
                            UploaderProfileId = 1, 
                            Enabled = sensor.IsUploadEnabled, 
                            SensorUid = sensor.Profile.Uid, 
                            SensorProfileId = sensor.Profile.Id, 
                            LatestTimestamp = sensor.UploadedTimeStamp.ToSensorDataTimestampUtc() 
                        });
                    }else{
                        profile.Enabled = sensor.IsUploadEnabled;
                        profile.LatestTimestamp = sensor.UploadedTimeStamp.ToSensorDataTimestampUtc();
                        db.Save(profile);
                    }

                }
                foreach (var cUploader in model.ChartUploaders) {

                    // Charts without a name are skipped, since the name is their only key.
                    if(!String.IsNullOrEmpty(cUploader.ChartProfile.Name)){
                        var profile = profiles.FirstOrDefault(q => (q.UploaderProfileId == 2 && q.PortableUid == cUploader.ChartProfile.Name));

                        //add missing profiles.
                        if (profile == null) {
                            db.Save (new UploaderProfileItem { 
                                UploaderProfileId = 2, 
                                Enabled = cUploader.IsUploadEnabled, 
                                SensorUid = null, 
                                SensorProfileId = null, 
                                LatestTimestamp = null,
                                StationProfileId = cUploader.ChartProfile.Id,
                                PortableUid = cUploader.ChartProfile.Name
                            });
                        }else{
                            profile.Enabled = cUploader.IsUploadEnabled;
                            db.Save(profile);
                        }
                    }

                }
            }
        }
        


        /// <summary>
        /// Opens the upload view at the login stage. Clearing the auth string forces a new login on
        /// each visit; showLogin also resets the error and progress displays.
        /// </summary>
        void OnUploadTapped (object sender, EventArgs args)
        {
            this.backIcon.IsActive = true;
            this.authString = null;
            this.showLogin();
            ShowView (this.uploadlayout);
            this.uploadlayout.ForceLayout();
        }
        /// <summary>
        /// Ignored while an upload is running, so the page cannot be left mid-upload. Otherwise it
        /// saves toggles if a login succeeded, hides every upload control and returns to the main
        /// scroll view.
        /// </summary>
        void OnBackTapped (object sender, EventArgs args)
        {
            if(!this.isUploading){
                if(this.isLoggedIn){
                    saveUploaders();
                }
                this.backIcon.IsActive = false;
                this.hideLogin();
                this.hideUploaderList();
                ShowView (scrollLayout);
                scrollLayout.Focus ();
                
            }
        }
        /// <summary>
        /// After confirmation, deletes every row of all listed data, chart, logger, sensor and
        /// uploader tables in one connection. It then broadcasts "DatabaseCleared" for other
        /// screens and empties the bound sensor list.
        /// </summary>
        async void OnClearDatabase (object sender, EventArgs args)
        {
            if (await AppHelpers.DisplayAlert (L10n.Localize ("Settings_AlertClearAll"), L10n.Localize ("Settings_AlertClearAllMessage"), L10n.Localize ("Label_Clear"), L10n.Localize ("Label_Cancel"))) {
                var sensorProfiles = new List<SensorProfile> ();
                using (var db = VelsavelApp.Current.OpenDbConnection ()) {
                    sensorProfiles = db.Select<SensorProfile> ();

                    db.DeleteAll (typeof (AquaflexData));
                    db.DeleteAll (typeof (AnalogData));
                    db.DeleteAll (typeof (DepthData));
                    db.DeleteAll (typeof (DigitalStateData));
                    db.DeleteAll (typeof (TemperatureData));
                    db.DeleteAll (typeof (VoltageData));
                    db.DeleteAll (typeof (VolumeData));
                    db.DeleteAll (typeof (Velsavel.Data.Types.ChartProfile));
                    db.DeleteAll (typeof (AquaflexLoggerProfile));
                    db.DeleteAll (typeof (SensorProfile));
                    db.DeleteAll (typeof (UploaderProfileItem));
                }

                Mobile.AppMessaging.Send ("DatabaseCleared");

                Model.Sensors.Clear ();
                RefreshSensorList ();
            }
        }
        /// <summary>
        /// Login stage: shows the credential fields and the login button, hides the connecting
        /// indicator, the error and the upload button, and resets the error and progress displays.
        /// </summary>
        private void showLogin(){
            userName.IsVisible = true;
            password.IsVisible = true;
            loginMessage.IsVisible = true;
            connectingMessage.IsVisible = false;
            connectingCircle.IsVisible = false;
            loginError.IsVisible = false;
            loginButton.IsVisible = true;
            uploadToCloudButton.IsVisible = false;
            this.clearUploadError();
            this.hideProgress();

        }
        private void hideLogin(){
            userName.IsVisible = false;
            password.IsVisible = false;
            loginMessage.IsVisible = false;
            connectingMessage.IsVisible = false;
            connectingCircle.IsVisible = false;
            loginError.IsVisible = false;
            loginButton.IsVisible = false;
            this.clearUploadError();
            this.hideProgress();
        }
        /// <summary>
        /// Moves from login to upload stage by hiding the login controls and showing both toggle
        /// lists and the upload button.
        /// </summary>
        private void showUploaderList(){
            this.hideLogin();
            uploaderSensorList.IsVisible = true;
            uploaderChartList.IsVisible = true;
            uploadToCloudButton.IsVisible = true;
        }
        private void hideUploaderList(){
            connectingCircle.IsVisible = false;
            uploadToCloudButton.IsVisible = false;
            uploaderSensorList.IsVisible = false;
            uploaderChartList.IsVisible = false;
            this.clearUploadError();
            this.hideProgress();
        }
        /// <summary>
        /// Picks a #RRGGBB colour for a sensor trace by trying rules in order. A "#" value with
        /// exactly six hex digits is kept, and any other "#" value becomes black. A name found in
        /// the colour table is converted. Anything else is coloured by the data type of the sensor
        /// whose Uid the trace carries. Black is used when no sensor is found.
        /// </summary>
        private void correctColour(ChartProfileTrace trace){
            if(!String.IsNullOrEmpty(trace.Colour) && trace.Colour.StartsWith("#")){
                // Trim removes '#' from both ends, so "#abc" leaves three digits and becomes
                // "#000000".
                var hexValue = trace.Colour.Trim(new[]{'#'});
                if(this.OnlyHexInString(hexValue) && hexValue.Length == 6){
                    return;
                }else{
                    trace.Colour = "#000000";
                    return;
                }
            }else if(!String.IsNullOrEmpty(trace.Colour) && ColorHexConverter.colorTable.ContainsKey(trace.Colour)){
                trace.Colour = ColorToHex(ColorHexConverter.colorTable[trace.Colour]);
                return;
            }else{
                using (var db = VelsavelApp.Current.OpenDbConnection ()) {
                    if(!String.IsNullOrEmpty(trace.Uid)){
                        var s = db.Select<SensorProfile>(q=>q.Uid == trace.Uid).FirstOrDefault();
                        if(s != null){
                            switch(s.DataType){
                                case "Velsavel.Data.Types.AquaflexData":
                                    // Aquaflex traces are told apart by data index: index 1 is
                                    // red, and every other index is blue.
                                    if(trace.DataIndex == 1){
                                        trace.Colour = ColorToHex(Color.Red);
                                    }else{
                                        trace.Colour = ColorToHex(Color.Blue);
                                    }
                                    return;
                                case "Velsavel.Data.Types.TemperatureData":
                                    trace.Colour = ColorToHex(Color.Red);
                                    return;
                                case "Velsavel.Data.Types.VoltageData":
                                    trace.Colour = ColorToHex(Color.Green);
                                    return;
                                case "Velsavel.Data.Types.DepthData":
                                    trace.Colour = ColorToHex(Color.LightBlue);
                                    return;
                                case "Velsavel.Data.Types.VolumeData":
                                    trace.Colour = ColorToHex(Color.LightBlue);
                                    return;
                                case "Velsavel.Data.Types.DigitalActiveTimeData":
                                    trace.Colour = ColorToHex(Color.Brown);
                                    return;
                                default:
                                    trace.Colour = "#000000";
                                    return;
                            }
                        }
                    }
                }
            }
            // Reached only when the trace has no Uid or no sensor profile matches it.
            trace.Colour = "#000000";
        }
        /// <summary>
        /// Same rules as the sensor-trace overload, without the sensor lookup. Empty, invalid or
        /// unknown colours all become "#000000".
        /// </summary>
        private void correctColour(ChartProfileStaticTrace trace){
            if(String.IsNullOrEmpty(trace.Colour)){
                trace.Colour = "#000000";
            }else if(trace.Colour.StartsWith("#")){
                var hexValue = trace.Colour.Trim(new[]{'#'});
                if(this.OnlyHexInString(hexValue) && hexValue.Length == 6){
                    
                }else{
                    trace.Colour = "#000000";
                }
            }else if(ColorHexConverter.colorTable.ContainsKey(trace.Colour)){
                trace.Colour = ColorToHex(ColorHexConverter.colorTable[trace.Colour]);
            }else{
                    trace.Colour = "#000000";
            }
        }
        private bool OnlyHexInString(string test)
        {
            // True only for a non-empty run of hex digits, anchored at both ends of the string.
            return System.Text.RegularExpressions.Regex.IsMatch(test, @"\A\b[0-9a-fA-F]+\b\Z");
        }
        /// <summary>
        /// Scales each channel from 0–1 to 0–255 and writes two uppercase hex digits. For example,
        /// Color.Red (1, 0, 0) becomes "#FF0000".
        /// </summary>
        private string ColorToHex(Color color){
            if(color.R >= 0 && color.G >= 0 && color.B >= 0){
                return "#"  + ((int)(255 * color.R)).ToString("X2") + ((int)(255 * color.G)).ToString("X2") + ((int)(255 * color.B)).ToString("X2");
            }else{
                return "#000000";
            }
        }
        /// <summary>
        /// A second route into the same back handling, taking a menu item.
        /// </summary>
        private void OnBackIconTapped (PageMenuLayoutItem item)
        {
            OnBackTapped (this, new EventArgs ());
        }

        ScrollWrapLayout layout;
        ScrollView scrollLayout;
        StackLayout settingsLayout;
        SettingsModel model;
        /// <summary>
        /// Holds the login and upload controls, and is shown by OnUploadTapped.
        /// </summary>
        ScrollWrapLayout uploadlayout;
        PageMenuLayoutItem backIcon;
        /// <summary>
        /// Set after a successful login, and makes leaving the upload view save the toggle states.
        /// </summary>
        bool isLoggedIn = false;
        /// <summary>
        /// True while fullUpload runs. It blocks OnBackTapped.
        /// </summary>
        bool isUploading = false;

        /// <summary>
        /// Auth string from the last login. It is cleared each time the upload view opens, and
        /// fullUpload refuses to run while it is null or empty.
        /// </summary>
        string authString;
    }

}
