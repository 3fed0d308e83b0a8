/*
 * Base for view models. It keeps bindable property values and raises PropertyChanged for them on
 * the UI thread. Navigation and toast services are looked up from the DependencyService each time
 * they are read. Derived classes set properties through SetProperty, which ignores equal values,
 * and can override OnBusyChanged to react when IsBusy changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Xamarin.Forms;

using Velsavel.Products.AquaflexApp.Mobile.Services;

namespace Velsavel.Products.AquaflexApp.Mobile.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        string title = string.Empty;

        bool isBusy;

        public INavigation NavigationService => DependencyService.Get<INavigation>();

        public IToastService ToastService => DependencyService.Get<IToastService>();

        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                // The callback runs on the main thread just before the change notification. It
                // reads the field at that moment, so it gets the latest stored value, which may
                // differ from the one passed here.
                SetProperty(ref isBusy, value, "IsBusy", () => { OnBusyChanged(isBusy); });
            }
        }

        public string Title
        {
            get { return title; }
            set { SetProperty(ref title, value); }
        }

        protected virtual void OnBusyChanged(bool newState) { }

        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = "", Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
            {
                return false;
            }

            backingStore = value;
            // The field is written at once, but the callback and the notification are queued to
            // the main thread. Listeners therefore hear of the change after this method has
            // already returned true.
            Device.BeginInvokeOnMainThread(() => { onChanged?.Invoke(); OnPropertyChanged(propertyName); });

            return true;
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            var changed = PropertyChanged;

            changed?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
