using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Velsavel.Data;
using Velsavel.Products.AquaflexApp.Database;

namespace Velsavel.Products.AquaflexApp
{
    /// <summary>
    /// The running app: its database, settings and unit converters
    /// </summary>
    public class VelsavelApp
    {
        readonly MobileDatabase _database;

        VelsavelApp(string appPath, MobileDatabase database)
        {
            AppPath = appPath;
            _database = database;
        }

        public static VelsavelApp Current { get; private set; }

        public static AquaflexAppSettings Settings { get; private set; }

        /// <summary>
        /// The version of the app that called Init
        /// </summary>
        public static string ApplicationVersion { get; private set; }

        /// <summary>
        /// True on the UI thread: the only thread with a synchronization context on the phone
        /// </summary>
        public static bool IsUiThread
        {
            get { return SynchronizationContext.Current != null; }
        }

        public string AppPath { get; private set; }

        /// <summary>
        /// Keeping Init out of line makes GetCallingAssembly report the assembly that called Init,
        /// not one further up the stack.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init(string appPath, MobileDatabase database)
        {
            var version = Assembly.GetCallingAssembly().GetName().Version;
            // The minor part is padded to two digits: version 3.5 gives "3.05", 3.12 gives "3.12".
            ApplicationVersion = string.Format("{0}.{1:00}", version.Major, version.Minor);
            Current = new VelsavelApp(appPath, database);
            // Settings must be built after Current, since it is handed Current's OpenDbConnection;
            // swapping the lines would dereference null.
            Settings = new AquaflexAppSettings(Current.OpenDbConnection);
        }

        /// <summary>
        /// Applies the stored settings once the app has started
        /// </summary>
        public static void OnAppStart()
        {
            // Settings is null until Init has run, so OnAppStart must be called after Init.
            ValueUnitConverters.Default = Settings.GetValueUnitConverters();
        }

        public IVelsavelDbConnection OpenDbConnection()
        {
            return _database.OpenConnection();
        }

        public ValueUnitConverters GetAppValueConverters()
        {
            return ValueUnitConverters.Default;
        }
    }
}
