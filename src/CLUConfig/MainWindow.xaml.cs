/*
 * Lets the user pick a serial port, edit device settings bound to the window's grids, and start
 * settings download and upload or data downloads through an SI160Connector. The connector reports
 * back through connect_OnConnectorEvent, which updates the status label, the panel colour and
 * button states. The window holds three pieces of shared state: the connector, the settings object
 * and pConf. pConf is rebuilt whenever a valid port is selected. The preset combo boxes write
 * straight into the settings object. Controls disabled when a data download starts are re-enabled
 * only when a DownloadData event reports Complete, Cancelled or Error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;

using Velsavel.Products.Cyvevo.CLUCommon;

namespace Velsavel.Products.Cyvevo.CLUConfig
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Single connector used by every button handler; its events are the only path by which
        /// results reach the UI.
        /// </summary>
        SI160Connector connect;
        /// <summary>
        /// Fetched once in the constructor and kept for the window's lifetime; the grids bind to
        /// this object, and the preset handlers write into the same instance.
        /// </summary>
        IProductSettings settings;
        /// <summary>
        /// Connection target passed to every connector call; it starts as COM1 and is replaced on
        /// each valid port selection.
        /// </summary>
        ProductConnectionInfo pConf;

        public MainWindow()
        {
            InitializeComponent();
            // Ports are listed once at startup, so a port attached later does not appear until the
            // window is reopened.
            serialPortComboBox.ItemsSource = System.IO.Ports.SerialPort.GetPortNames();

            // Default target, so a load or save before any port selection still has a port and
            // baud rate to use.
            pConf = new ProductConnectionInfo(ProductConnectionMethod.Serial, "COM1,115200");
            connect = new SI160Connector();
            // Subscribed before any button can trigger a connector task, so status for every task
            // reaches the handler.
            connect.OnConnectorEvent += new ProductConnectorEvent(connect_OnConnectorEvent);
            settings = connect.GetProductSettings();
            // Binding the grids to the connector's settings object makes edits in the UI and the
            // preset handlers act on the same data that load and save use.
            settingsGrids.DataContext = settings;
        }

        void connect_OnConnectorEvent(ProductConnectorTaskType TaskType, ProductConnectorEventType EventType, object EventArg)
        {
            // When the event is raised on a thread other than the window's, it is re-sent through
            // Dispatcher.Invoke with the same arguments and then returns. Controls are only
            // touched on the UI thread, and the raising thread waits until the UI-thread call has
            // finished.
            if (!this.Dispatcher.Thread.Equals(Thread.CurrentThread))
            {
                this.Dispatcher.Invoke(new ProductConnectorEvent(connect_OnConnectorEvent), new object[] { TaskType, EventType, EventArg });
                return;
            }

            // Only string arguments become message text; for any other argument type the
            // non-Complete branches below set an empty label.
            String eventMessage = String.Empty;
            if (EventArg is string)
            {
                eventMessage = (string)EventArg;
            }

            switch (TaskType)
            {
                // For settings tasks, every event type other than Complete, including Progress and
                // Error, just shows the argument text.
                case ProductConnectorTaskType.DownloadSettings:
                    if (EventType == ProductConnectorEventType.Complete)
                    {
                        messageLabel.Content = "Download complete";
                    }
                    else
                    {
                        messageLabel.Content = eventMessage;
                    }
                    break;

                case ProductConnectorTaskType.UploadSettings:
                    if (EventType == ProductConnectorEventType.Complete)
                    {
                        messageLabel.Content = "Upload complete";
                    }
                    else
                    {
                        messageLabel.Content = eventMessage;
                    }
                    break;

                case ProductConnectorTaskType.DownloadData:
                    switch (EventType)
                    {
                        // Complete, Cancelled and Error are the end states that restore the
                        // controls disabled by download_Click and ForensicLogsButton_Click.
                        case ProductConnectorEventType.Complete:
                            messageLabel.Content = "Data download complete";
                            LoadButton.IsEnabled = true;
                            SaveButton.IsEnabled = true;

                            serialPortComboBox.IsEnabled = true;
                            SaveLogsButton.IsEnabled = true;
                            ForensicLogsButton.IsEnabled = true;
                            break;
                        case ProductConnectorEventType.Cancelled:
                            messageLabel.Content = "Data download cancelled";
                            LoadButton.IsEnabled = true;
                            SaveButton.IsEnabled = true;

                            serialPortComboBox.IsEnabled = true;
                            SaveLogsButton.IsEnabled = true;
                            ForensicLogsButton.IsEnabled = true;
                            break;
                        case ProductConnectorEventType.Error:
                            messageLabel.Content = "An error occured while downloading";
                            LoadButton.IsEnabled = true;
                            SaveButton.IsEnabled = true;

                            serialPortComboBox.IsEnabled = true;
                            SaveLogsButton.IsEnabled = true;
                            ForensicLogsButton.IsEnabled = true;
                            break;
                        // Progress carries an int percentage: 0 shows "Data download started" and
                        // 45 shows "Data download 45% complete". A non-int argument leaves the
                        // label unchanged.
                        case ProductConnectorEventType.Progress:
                            if (EventArg is int)
                            {
                                int percent = (int)EventArg;

                                if (percent == 0)
                                {
                                    messageLabel.Content = "Data download started";
                                }
                                else
                                {
                                    messageLabel.Content = String.Format("Data download {0}% complete", percent);
                                }
                            }
                            break;
                    }
                    break;
            }

            // Applies to every task type, including ones with no case above. Error turns the panel
            // salmon, and any other event, Progress included, turns it green.
            if (EventType == ProductConnectorEventType.Error)
            {
                bottomStackPanel.Background = System.Windows.Media.Brushes.LightSalmon;
            }
            else
            {
                bottomStackPanel.Background = System.Windows.Media.Brushes.LightGreen;
            }     
        }
        private void connect_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The outcome is shown by the DownloadSettings case of connect_OnConnectorEvent.
        /// </summary>
        private void load_Click(object sender, RoutedEventArgs e)
        {
            connect.DownloadSettings(pConf);
        }

        private void save_Click(object sender, RoutedEventArgs e)
        {
            connect.UploadSettings(pConf);
        }

        /// <summary>
        /// Port selection and the other actions are locked while a download runs. They come back
        /// only through the DownloadData end-state case in connect_OnConnectorEvent.
        /// </summary>
        private void download_Click(object sender, RoutedEventArgs e)
        {
            LoadButton.IsEnabled = false;
            SaveButton.IsEnabled = false;
            ForensicLogsButton.IsEnabled = false;

            serialPortComboBox.IsEnabled = false;
            SaveLogsButton.IsEnabled = false;

            connect.DownloadData(pConf);
        }

        /// <summary>
        /// Locks the same controls as download_Click. They are re-enabled only if the connector
        /// reports this task's end under the DownloadData task type.
        /// </summary>
        private void ForensicLogsButton_Click(object sender, RoutedEventArgs e)
        {
            LoadButton.IsEnabled = false;
            SaveButton.IsEnabled = false;
            ForensicLogsButton.IsEnabled = false;

            serialPortComboBox.IsEnabled = false;
            SaveLogsButton.IsEnabled = false;

            connect.ForensicDownloadData(pConf);
        }

        private void setTime_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// A non-string selection does nothing. A string longer than two characters becomes the new
        /// target and enables the actions. Shorter strings disable the actions and show the port
        /// prompt label.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (serialPortComboBox.SelectedValue is string)
            {

                string selectedPort = serialPortComboBox.SelectedValue as string;

                if (selectedPort.Length > 2)
                {
                    // Example: selecting "COM3" gives the target "COM3,115200", the same baud rate
                    // as the startup default.
                    pConf = new ProductConnectionInfo(ProductConnectionMethod.Serial, selectedPort + ",115200");
                    LoadButton.IsEnabled = true;
                    SaveButton.IsEnabled = true;

                    SaveLogsButton.IsEnabled = true;
                    ForensicLogsButton.IsEnabled = true;

                    serialPortLabel.Visibility = Visibility.Hidden;
                }
                else
                {
                    LoadButton.IsEnabled = false;
                    SaveButton.IsEnabled = false;

                    SaveLogsButton.IsEnabled = false;
                    ForensicLogsButton.IsEnabled = false;

                    serialPortLabel.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Copies a fixed set of FTP values into the bound settings according to the selected
        /// item's text. The text must match a case exactly; any other text leaves the settings
        /// unchanged. A null settings object is skipped.
        /// </summary>
        private void defaultFtpValuesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (defaultFtpValuesComboBox.SelectedValue is ComboBoxItem && settings != null)
            {
                ComboBoxItem defaultCbItem = defaultFtpValuesComboBox.SelectedValue as ComboBoxItem;

                string defaultValues = defaultCbItem.Content.ToString();
                SI160Settings newsettings = settings as SI160Settings;

                switch (defaultValues)
                {
                    // Clears all six fields, including both timer intervals, which are stored as
                    // strings.
                    case "Empty":
                        newsettings.FtpAddress = "";
                        newsettings.FtpFolder = "";
                        newsettings.FtpPassword = "";
                        newsettings.FtpUser = "";
                        newsettings.LogTimerInterval = "";
                        newsettings.FtpTimerInterval = "";
                        break;
                    // Each named preset replaces all six FTP fields, so no value from an earlier
                    // preset survives a switch.
                    case "Quanenia":
                        newsettings.FtpAddress = "ftp.datahost.example";
                        newsettings.FtpFolder = "Hydrocom";
                        newsettings.FtpPassword = "<FTP_PASSWORD>";
                        newsettings.FtpUser = "QUANENIA";
                        newsettings.LogTimerInterval = "900";
                        newsettings.FtpTimerInterval = "14400";
                        break;
                    case "Dralanor Instruments":
                        newsettings.FtpAddress = "update.vendor.example";
                        newsettings.FtpFolder = "Hydrocom";
                        newsettings.FtpPassword="<FTP_PASSWORD>";
                        newsettings.FtpUser="update.vendor.example|clu";
                        newsettings.LogTimerInterval = "3600";
                        newsettings.FtpTimerInterval = "14400";
                        break;
                    case "Symelio":
                        newsettings.FtpAddress = "data.customer.example";
                        newsettings.FtpFolder = "cyvevo";
                        newsettings.FtpPassword="<FTP_PASSWORD>";
                        newsettings.FtpUser = "symelio";
                        newsettings.LogTimerInterval = "900";
                        newsettings.FtpTimerInterval = "3600";
                        break;
                }
            }
        }

        /// <summary>
        /// Same pattern as the FTP presets, but for the three cellular network fields. Item text
        /// that matches no case leaves the settings unchanged.
        /// </summary>
        private void defaultNetworkValuesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (defaultNetworkValuesComboBox.SelectedValue is ComboBoxItem && settings != null)
            {
                ComboBoxItem defaultCbItem = defaultNetworkValuesComboBox.SelectedValue as ComboBoxItem;

                string defaultValues = defaultCbItem.Content.ToString();
                SI160Settings newsettings = settings as SI160Settings;

                switch (defaultValues)
                {
                    case "Empty":
                        newsettings.NetworkApn = "";
                        newsettings.NetworkUser = "";
                        newsettings.NetworkPassword = "";
                        break;
                    // All three named network presets set the same APN and blank credentials.
                    case "Telecom NZ":
                        newsettings.NetworkApn = "internet";
                        newsettings.NetworkUser = "";
                        newsettings.NetworkPassword = "";
                        break;
                    case "Vodafone NZ":
                        newsettings.NetworkApn = "internet";
                        newsettings.NetworkUser = "";
                        newsettings.NetworkPassword = "";
                        break;
                    case "2Degrees NZ":
                        newsettings.NetworkApn = "internet";
                        newsettings.NetworkUser = "";
                        newsettings.NetworkPassword = "";
                        break;
                }
            }
        }

    }

}
