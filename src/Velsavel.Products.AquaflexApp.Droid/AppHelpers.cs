/*
 * Static helpers for checking external storage and writing debug output through Velsavel.Debug and
 * the Android log.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Util;

using Velsavel.Data;

namespace Velsavel.Products.AquaflexApp.Droid
{
	public class AppHelpers
	{
		public const string HOCKEYAPP_APPID = "YOUR_HOCKEYAPP_APP_ID";

		public static bool IsStorageAvailable
		{
			get
			{
				return (Android.OS.Environment.ExternalStorageState == Android.OS.Environment.MediaMounted);
			}
		}

		/// <summary>
		/// Conditional("DEBUG") removes calls to this method, including their argument evaluation,
		/// from non-DEBUG builds; WriteLine below stays in all builds.
		/// </summary>
		[Conditional("DEBUG")]
		public static void Debug(string format, params object[] args)
		{
			Velsavel.Debug.WriteLine(format, args);
		}

		public static void WriteLine(string format, params object[] args)
		{
			Velsavel.Debug.WriteLine(format, args);
		}

		[Conditional("DEBUG")]
		public static void WriteLog(string format, params object[] args)
		{
			// Frame 1 is the caller, so the caller's method name becomes the log tag.
			var st = new StackTrace();
			Android.Util.Log.WriteLine(Android.Util.LogPriority.Verbose,
				st.GetFrame(1).GetMethod().Name, // method name
				string.Format(format, args));
		}
	}
}
