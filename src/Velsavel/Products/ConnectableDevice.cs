/*
 * Models a device that can be discovered, lost, connected and disconnected, and reports every
 * State write through a property notification, an overridable hook and the StateChanged event.
 * ConnectAsync and DisconnectAsync run Connect and Disconnect on the thread pool and complete with
 * the State afterwards. If one is already in progress, they hand back the running task. Discovered
 * and Lost move State between Available and Unavailable without disturbing connection states.
 */
using Velsavel.Data;
using System;
using System.Threading.Tasks;

namespace Velsavel.Products
{
    public class ConnectableDeviceEventArgs : EventArgs
    {
        public string Message               { get; set; }
        public ConnectableDeviceState State { get; set; }
    }

    public abstract partial class ConnectableDevice : ModelBase, IConnectableDeviceModel
    {
        private Task<ConnectableDeviceState> _currentConnectTask    = null;
        private Task<ConnectableDeviceState> _currentDisconnectTask = null;
        private string id;
        private DateTime lastScanTime;
        private string name;
        private string connectionType;
        private ConnectableDeviceState connectedItemState;

        public event EventHandler<ConnectableDeviceEventArgs> StateChanged;

        public string Id { get => id; set { id = value; Notify(nameof(Id)); } }
        public DateTime ScanTime { get => lastScanTime; set { lastScanTime = value; Notify(nameof(ScanTime)); } }
        public string Name { get => name; set { name = value; Notify(nameof(Name)); } }
        public string ConnectionType { get => connectionType; protected set { connectionType = value; Notify(nameof(ConnectionType)); } }
        /// <summary>
        /// The setter does not compare with the old value, so re-assigning the same state still
        /// raises both notifications. Writes from the ConnectAsync continuation run those
        /// notifications on a thread-pool thread.
        /// </summary>
        public ConnectableDeviceState State { get => connectedItemState;
            protected set { connectedItemState = value; Notify(nameof(State)); InternalStateChanged(); } }

        protected virtual void OnStateChanged()
        {
        }

        public Task<ConnectableDeviceState> ConnectAsync()
        {
            // A new connect starts only when none exists or the previous one has finished; a
            // caller arriving mid-connect gets the running task.
            if ((_currentConnectTask == null) || (_currentConnectTask.IsCompleted))
            {
                _currentConnectTask = Task.Run(() => { Connect(); }).
                    ContinueWith((t) => 
                    {
                        Debug.WriteException(t, $"{nameof(ConnectableDevice)}.{nameof(ConnectAsync)}"); 
                        // A throwing Connect leaves the device in ConnectFailed and the exception
                        // is not rethrown here; either way the task's result is the State at that
                        // point.
                        if (t.IsFaulted) { State = ConnectableDeviceState.ConnectFailed; }
                        return State;
                    } );
            }
            return _currentConnectTask;
        }

        public Task<ConnectableDeviceState> DisconnectAsync()
        {
            if ((_currentDisconnectTask == null) || (_currentDisconnectTask.IsCompleted))
            {
                // The continuation only reads State, so a throwing Disconnect neither changes
                // State nor surfaces its exception to the caller.
                _currentDisconnectTask = Task.Run(() => { Disconnect(); }).
                    ContinueWith((t) => { return State; } );
            }
            return _currentDisconnectTask;
        }

        // called when the device is discovered
        public void Discovered()
        {
            // Devices already in one of these five states keep it when seen again; anything else,
            // such as Unavailable or ConnectFailed, becomes Available.
            switch (State)
            {
                case ConnectableDeviceState.Available:
                case ConnectableDeviceState.Connected:
                case ConnectableDeviceState.Connecting:
                case ConnectableDeviceState.Disconnecting:
                case ConnectableDeviceState.Disconnected:
                    break;

                default:
                    State = ConnectableDeviceState.Available;
                    break;
            }
        }
        
        // called when the device is lost
        public void Lost()
        {
            switch (State)
            {
                // Connecting, Connected and Disconnecting survive losing sight of the device;
                // every other state, including Available and Disconnected, becomes Unavailable.
                case ConnectableDeviceState.Connecting:
                case ConnectableDeviceState.Connected:
                case ConnectableDeviceState.Disconnecting:
                    break;

                default:
                    State = ConnectableDeviceState.Unavailable;
                    break;
            }
        }

        /// <summary>
        /// Runs after the State property notification: first the OnStateChanged hook, then
        /// StateChanged with the new State and a null Message.
        /// </summary>
        private void InternalStateChanged()
        {
            OnStateChanged();
            StateChanged?.Invoke(this, new ConnectableDeviceEventArgs() { State = this.State });
        }

    }
}
