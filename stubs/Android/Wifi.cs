// Stand-in for Mono.Android's Android.Net.Wifi: a scan finds the WiFi loggers of Phone.WifiLoggers
// ("Aquaflex-<serial>" access points); joining one's network (EnableNetwork(id, true)) starts its TCP
// console on 127.0.0.1:2000, and DhcpInfo points at 127.0.0.1. Broadcasts come after the call returns.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Velsavel.Stubs;
using Velsavel.Stubs.Devices;

namespace Android.Net.Wifi
{
    public enum WifiState
    {
        Disabling = 0,
        Disabled = 1,
        Enabling = 2,
        Enabled = 3,
        Unknown = 4,
    }

    public enum SupplicantState
    {
        Disconnected, InterfaceDisabled, Inactive, Scanning, Authenticating, Associating, Associated,
        FourWayHandshake, GroupHandshake, Completed, Dormant, Uninitialized, Invalid,
    }

    public enum KeyManagementType
    {
        None = 0,
        WpaPsk = 1,
        WpaEap = 2,
        IEEE8021x = 3,
    }

    public class WifiManager : Java.Lang.Object
    {
        public const string WifiStateChangedAction = "android.net.wifi.WIFI_STATE_CHANGED";
        public const string NetworkStateChangedAction = "android.net.wifi.STATE_CHANGE";
        public const string ScanResultsAvailableAction = "android.net.wifi.SCAN_RESULTS";
        public const string ExtraWifiState = "wifi_state";
        public const string ExtraNetworkInfo = "networkInfo";
        public const string ExtraWifiInfo = "wifiInfo";

        /// <summary>127.0.0.1 as Android's little-endian int.</summary>
        const int Localhost = 0x0100007F;
        const int ConsolePort = 2000;

        internal static readonly WifiManager Instance = new WifiManager();

        readonly object _lock = new object();
        readonly List<WifiConfiguration> _networks = new List<WifiConfiguration>();
        readonly SerialQueue _queue = new SerialQueue();
        int _nextNetworkId = 1;
        WifiConfiguration _current;
        WifiLoggerDevice _serving;

        /// <summary>
        /// WiFi is always on here, while Android reports the real state.
        /// </summary>
        public bool IsWifiEnabled { get { return true; } }
        public WifiState WifiState { get { return WifiState.Enabled; } }

        public bool StartScan()
        {
            _queue.Post(() => Android.App.Application.Context.SendBroadcast(new Intent(ScanResultsAvailableAction)), 300);
            return true;
        }

        public IList<ScanResult> ScanResults
        {
            // The list is read live from Phone.WifiLoggers on each access, with a fixed level of
            // -50. Android instead keeps the results of the last scan.
            get { return Phone.WifiLoggers.Select(q => new ScanResult { Ssid = q.Ssid, Level = -50 }).ToList(); }
        }

        public IList<WifiConfiguration> ConfiguredNetworks
        {
            get { lock (_lock) { return _networks.Select(q => q.Copy()).ToList(); } }
        }

        public int AddNetwork(WifiConfiguration config)
        {
            lock (_lock)
            {
                var copy = config.Copy();
                copy.NetworkId = _nextNetworkId++;
                _networks.Add(copy);
                return copy.NetworkId;
            }
        }

        /// <summary>With disableOthers the phone joins that network a little later; otherwise nothing changes.</summary>
        public bool EnableNetwork(int netId, bool disableOthers)
        {
            WifiConfiguration network;
            lock (_lock)
            {
                network = _networks.FirstOrDefault(q => q.NetworkId == netId);
            }
            if (network != null && disableOthers)
            {
                _queue.Post(() => Join(network), 300);
            }
            return network != null;
        }

        public bool DisableNetwork(int netId)
        {
            lock (_lock)
            {
                if (_current == null || _current.NetworkId != netId)
                {
                    // A network that is not the current one is not marked disabled here; only its
                    // existence is checked. Android marks it disabled.
                    return _networks.Any(q => q.NetworkId == netId);
                }
            }
            Join(null);
            return true;
        }

        public bool Disconnect()
        {
            Join(null);
            return true;
        }

        public bool Reconnect()
        {
            // Reconnect and Reassociate do nothing here and join no network, while on Android they
            // make the phone try to connect again.
            return true;
        }

        public bool Reassociate()
        {
            return true;
        }

        public WifiInfo ConnectionInfo
        {
            get
            {
                lock (_lock)
                {
                    return _current == null
                        ? new WifiInfo { SSID = "<unknown ssid>", NetworkId = -1, SupplicantState = SupplicantState.Disconnected }
                        : new WifiInfo { SSID = _current.Ssid, NetworkId = _current.NetworkId, SupplicantState = SupplicantState.Completed };
                }
            }
        }

        public DhcpInfo DhcpInfo
        {
            get
            {
                lock (_lock)
                {
                    var address = _current != null ? Localhost : 0;
                    return new DhcpInfo { IpAddress = address, Gateway = address, ServerAddress = address };
                }
            }
        }

        /// <summary>Leaves the current network and joins the given one (null: none); the logger behind it serves port 2000.</summary>
        void Join(WifiConfiguration network)
        {
            var logger = network == null ? null : Phone.WifiLoggers.FirstOrDefault(q => "\"" + q.Ssid + "\"" == network.Ssid);
            lock (_lock)
            {
                if (_current == network)
                {
                    return;
                }
                if (_serving != null && _serving != logger)
                {
                    _serving.Stop();
                    _serving = null;
                }
                if (logger != null && _serving != logger)
                {
                    try
                    {
                        logger.Start(ConsolePort);
                        _serving = logger;
                    }
                    catch (Exception ex)
                    {
                        Phone.Log("WifiManager: {0} cannot serve port {1}: {2}", logger.Ssid, ConsolePort, ex.Message);
                    }
                }
                _current = network;
            }
            Phone.Log("WifiManager: joined {0}", network != null ? network.Ssid : "no network");
            var intent = new Intent(NetworkStateChangedAction)
                .PutExtra(ExtraNetworkInfo, new NetworkInfo(network != null ? NetworkInfo.State.Connected : NetworkInfo.State.Disconnected))
                .PutExtra(ExtraWifiInfo, ConnectionInfo);
            Android.App.Application.Context.SendBroadcast(intent);
        }

        internal void StopServer()
        {
            lock (_lock)
            {
                if (_serving != null)
                {
                    _serving.Stop();
                    _serving = null;
                }
            }
        }
    }

    public class ScanResult : Java.Lang.Object
    {
        public string Ssid { get; set; }
        public int Level { get; set; }
    }

    public class WifiInfo : Java.Lang.Object
    {
        public string SSID { get; internal set; }
        public int NetworkId { get; internal set; }
        public SupplicantState SupplicantState { get; internal set; }
    }

    public class DhcpInfo : Java.Lang.Object
    {
        public int IpAddress { get; internal set; }
        public int Gateway { get; internal set; }
        public int ServerAddress { get; internal set; }
    }

    public class WifiConfiguration : Java.Lang.Object
    {
        public WifiConfiguration()
        {
            NetworkId = -1;
            AllowedKeyManagement = new Java.Util.BitSet();
        }

        public string Ssid { get; set; }
        public int Priority { get; set; }
        public int NetworkId { get; set; }
        public Java.Util.BitSet AllowedKeyManagement { get; private set; }

        internal WifiConfiguration Copy()
        {
            return new WifiConfiguration { Ssid = Ssid, Priority = Priority, NetworkId = NetworkId, AllowedKeyManagement = AllowedKeyManagement };
        }
    }
}

namespace Android.Net.Wifi.P2p
{
    // Only here so that "using Android.Net.Wifi.P2p;" compiles.
    public class WifiP2pManager : Java.Lang.Object
    {
    }
}
