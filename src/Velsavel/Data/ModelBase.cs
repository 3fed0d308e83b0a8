/*
 * Base class for models that raise PropertyChanged, which Notify and OnPropertyChanged fire with a
 * property name.
 */
using System.ComponentModel;
using ServiceStack.DataAnnotations;
using System;

namespace Velsavel.Data
{
    public abstract class ModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void Notify(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // The local copy keeps a concurrent unsubscribe between the null check and the call
            // from leaving a null delegate.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The base version runs the action at once on the calling thread and ignores null.
        /// </summary>
        protected virtual void InvokeOnMainThread(Action action)
        {
            if (action != null)
                action();
        }
    }
}
