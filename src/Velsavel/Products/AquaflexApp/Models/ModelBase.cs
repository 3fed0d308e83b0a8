using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Velsavel.Products.AquaflexApp.Models
{
    public class ModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Extension of INotifyPropertyChanged with given implementation
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName]string propertyName = "", Action onChanged = null)
        {
            // Equal values return false without running onChanged or raising the event.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            // onChanged runs after the store and before the event, so handlers already see its
            // effects.
            if (onChanged != null)
                onChanged();

            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Occurs when a model's property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Verbosely notify that a specified property has changed.
        /// </summary>
        /// <param name="propertyName">The name of the property that has changed.</param>
        public virtual void Notify(string propertyName)
        {
            // Unlike SetProperty, this raises the event with no equality check.
            OnPropertyChanged(propertyName);
        }
        /// <summary>
        /// When property has changed, raise property changed event
        /// </summary>
        /// <param name="propertyName">Name of the property that has changed</param>
        protected void OnPropertyChanged(string propertyName)
        {
            // The event is null while nothing is subscribed.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
