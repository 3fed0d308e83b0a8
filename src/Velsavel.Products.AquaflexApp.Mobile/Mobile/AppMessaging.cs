using System;
using Xamarin.Forms;

namespace Velsavel.Products.AquaflexApp.Mobile
{
    /// <summary>
    /// Xamarin forms messaging wrapper class, this is using singleton pattern 
    /// to provide collection of common messages exchange in various app objects
    /// This is simple implementation, but should work
    /// </summary>
    public class AppMessaging
    {
        /// <summary>
        /// All messages go out with this one instance as sender, so every subscriber keyed on
        /// AppMessaging receives them whichever class sends.
        /// </summary>
        private static readonly AppMessaging instance = new AppMessaging();

        #region Statics
        /// <summary>
        /// Gets the instance
        /// </summary>
        public static AppMessaging Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Message names must match exactly between Send and Subscribe. A typo compiles, but the
        /// message is silently never received.
        /// </summary>
        public const string SensorProfilesRemoved = "SensorProfilesRemoved";
        public const string SensorProfilesDataAdded = "SensorProfilesDataAdded";
        public const string ChartProfileAdded = "ChartProfileAdded";
        public const string DatabaseCleared = "DatabaseCleared";

        #endregion

        /// <summary>
        /// Send a messsage
        /// </summary>
        /// <param name="message">Message to send</param>
        public static void Send(string message)
        {
            MessagingCenter.Send<AppMessaging>(instance, message);
        }
        public static void Send<TArgs>(string message, TArgs args)
        {
            // MessagingCenter matches on the argument type as well as the name. Only Subscribe
            // with the same TArgs receives this, and the plain Subscribe never does.
            MessagingCenter.Send<AppMessaging, TArgs>(instance, message, args);
        }
        /// <summary>
        /// Subscribe to message
        /// </summary>
        /// <param name="message">Message to receive</param>
        /// <param name="callback">Callback action</param>
        public static void Subscribe(object subscriber, string message, Action callback)
        {
            // The null source filter accepts any sender. A null callback is skipped instead of
            // throwing.
            MessagingCenter.Subscribe<AppMessaging>(subscriber, message, (sender) =>
                  {
                      callback?.Invoke();
                  }, null);
        }
        /// <summary>
        /// Subscribe to message
        /// </summary>
        /// <param name="message">Message to receive</param>
        /// <param name="callback">Callback action</param>
        public static void Subscribe<TArgs>(object subscriber, string message, Action<TArgs> callback)
        {
            MessagingCenter.Subscribe<AppMessaging, TArgs>(subscriber, message, (sender, args) =>
            {
                callback?.Invoke(args);
            }, null);
        }

    }

}
