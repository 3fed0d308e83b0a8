// Stand-in for Xamarin.Forms' Device (one main-thread queue, Idiom, OnPlatform), DependencyService and MessagingCenter.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Xamarin.Forms
{
    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";
        public const string WinPhone = "WinPhone";
        public const string UWP = "UWP";

        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static int mainThreadId = -1;

        static Device()
        {
            // Idiom starts as Phone and keeps any value set later, whereas in Xamarin.Forms the
            // platform sets it from the device.
            Idiom = TargetIdiom.Phone;
        }

        public static TargetIdiom Idiom { get; set; }
        /// <summary>
        /// Always Android, whatever machine this runs on; in Xamarin.Forms, OS and RuntimePlatform
        /// report the platform the app is running on.
        /// </summary>
        public static TargetPlatform OS { get { return TargetPlatform.Android; } }
        public static string RuntimePlatform { get { return Android; } }

        // The stand-in's own members: which thread is the main (UI) thread, and pumping its queue.
        public static bool IsMainThread { get { return Thread.CurrentThread.ManagedThreadId == mainThreadId; } }

        public static void SetMainThread()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            if (SynchronizationContext.Current == null)
                SynchronizationContext.SetSynchronizationContext(new MainThreadSynchronizationContext());
        }

        internal static bool HasMainThread { get { return mainThreadId != -1; } }

        /// <summary>
        /// Only queues the action; it runs when RunPending or RunNext drains the queue, on
        /// whichever thread calls them, whereas Xamarin.Forms posts it to the platform's UI thread.
        /// </summary>
        public static void BeginInvokeOnMainThread(Action action)
        {
            queue.Add(action);
        }

        // Runs what is queued for the main thread now (and what that queues), on the calling thread. Returns how many ran.
        public static int RunPending()
        {
            if (!HasMainThread)
                SetMainThread();
            int n = 0;
            Action action;
            while (queue.TryTake(out action))
            {
                RunOne(action);
                n++;
            }
            return n;
        }

        internal static bool RunNext(int timeoutMilliseconds)
        {
            Action action;
            if (!queue.TryTake(out action, timeoutMilliseconds))
                return false;
            RunOne(action);
            return true;
        }

        internal static void RunOne(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                TextScreen.ReportError(ex);
            }
        }

        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(s => BeginInvokeOnMainThread(() =>
            {
                if (!callback())
                    timer.Dispose();
            }), null, interval, interval);
        }

        /// <summary>
        /// Always returns the Android value, while Xamarin.Forms picks the one for the running
        /// platform.
        /// </summary>
        public static T OnPlatform<T>(T iOS, T Android, T WinPhone)
        {
            return Android;
        }

        public static void OnPlatform(Action iOS = null, Action Android = null, Action WinPhone = null, Action Default = null)
        {
            // Runs the Android action, or Default when that is null, and never the iOS or WinPhone
            // one.
            if (Android != null)
                Android();
            else if (Default != null)
                Default();
        }

        /// <summary>
        /// Fixed sizes, whatever the platform or element type, unlike Xamarin.Forms, where the
        /// platform supplies them.
        /// </summary>
        public static double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes = false)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                default: return 14;
            }
        }

        public static double GetNamedSize(NamedSize size, Element targetElement)
        {
            return GetNamedSize(size, targetElement.GetType());
        }

        public static void OpenUri(Uri uri)
        {
            // Nothing is opened: the address only appears as a message on the text screen, unlike
            // Xamarin.Forms, which hands it to the platform.
            TextScreen.ShowMessage("open " + uri);
        }

        sealed class MainThreadSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                BeginInvokeOnMainThread(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    BeginInvokeOnMainThread(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() { return this; }
        }
    }

    public static class DependencyService
    {
        static readonly List<Type> types = new List<Type>();
        static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
        static readonly object gate = new object();

        public static void Register<T>() where T : class
        {
            lock (gate)
                types.Add(typeof(T));
        }

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            lock (gate)
                types.Add(typeof(TImpl));
        }

        public static void RegisterSingleton<T>(T instance) where T : class
        {
            lock (gate)
                instances[typeof(T)] = instance;
        }

        public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
        {
            lock (gate)
            {
                object instance;
                if (fetchTarget == DependencyFetchTarget.GlobalInstance && instances.TryGetValue(typeof(T), out instance))
                    return (T)instance;
                // Only types passed to Register are searched; Xamarin.Forms also finds
                // implementations marked with its Dependency assembly attribute.
                var type = types.LastOrDefault(t => typeof(T).IsAssignableFrom(t));
                if (type == null)
                {
                    var registered = instances.Values.OfType<T>().FirstOrDefault();
                    return registered;
                }
                var created = (T)Activator.CreateInstance(type, true);
                if (fetchTarget == DependencyFetchTarget.GlobalInstance)
                    instances[typeof(T)] = created;
                return created;
            }
        }
    }

    public static class MessagingCenter
    {
        sealed class Subscription
        {
            public WeakReference Subscriber;
            public string Key;
            public Action<object, object> Callback;
        }

        static readonly List<Subscription> subscriptions = new List<Subscription>();

        static string Key(string message, Type sender, Type args)
        {
            return message + "|" + sender.FullName + "|" + (args == null ? "" : args.FullName);
        }

        static void Add(object subscriber, string key, Action<object, object> callback)
        {
            lock (subscriptions)
                subscriptions.Add(new Subscription { Subscriber = new WeakReference(subscriber), Key = key, Callback = callback });
        }

        static void Raise(string key, object sender, object args)
        {
            List<Subscription> list;
            lock (subscriptions)
            {
                subscriptions.RemoveAll(s => !s.Subscriber.IsAlive);
                list = subscriptions.Where(s => s.Key == key).ToList();
            }
            foreach (var s in list)
                s.Callback(sender, args);
        }

        static void Remove(object subscriber, string key)
        {
            lock (subscriptions)
                subscriptions.RemoveAll(s => s.Key == key && s.Subscriber.Target == subscriber);
        }

        public static void Send<TSender>(TSender sender, string message) where TSender : class
        {
            Raise(Key(message, typeof(TSender), null), sender, null);
        }

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class
        {
            Raise(Key(message, typeof(TSender), typeof(TArgs)), sender, args);
        }

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
        {
            Add(subscriber, Key(message, typeof(TSender), null), (s, a) =>
            {
                if (source == null || ReferenceEquals(source, s))
                    callback((TSender)s);
            });
        }

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class
        {
            Add(subscriber, Key(message, typeof(TSender), typeof(TArgs)), (s, a) =>
            {
                if (source == null || ReferenceEquals(source, s))
                    callback((TSender)s, (TArgs)a);
            });
        }

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class
        {
            Remove(subscriber, Key(message, typeof(TSender), null));
        }

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class
        {
            Remove(subscriber, Key(message, typeof(TSender), typeof(TArgs)));
        }
    }
}
