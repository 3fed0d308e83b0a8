/*
 * Lets code start another activity through a chooser and get a callback when it returns, matching
 * each result to its callback by request code.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Xamarin.Forms.Platform.Android;

namespace Velsavel.Products.AquaflexApp.Droid
{
	public class AppBaseActivity : FormsAppCompatActivity
	{
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
		}

		/// <summary>
		/// Pending callbacks keyed by request code; each entry is removed once its result arrives.
		/// </summary>
		Dictionary<int, Action> startedActivites = new Dictionary<int, Action>();

		public void StartActivity(Intent intent, Action completed)
		{
			var rnd = new Random();
			int requestCode;

			lock (startedActivites)
			{
				do
				{
					// Gives 0 to 65534. The loop retries until the code is not already pending, so
					// pending callbacks never share a code.
					requestCode = (int)(rnd.NextDouble() * ushort.MaxValue);
				}
				while (requestCode < 0 || startedActivites.ContainsKey(requestCode));
				startedActivites.Add(requestCode, completed);
			}

			StartActivityForResult(Intent.CreateChooser(intent, "Send Email Using: "), requestCode);
		}

		protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);

			Action completed = null;
			lock(startedActivites)
			{
				if (startedActivites.ContainsKey(requestCode))
				{
					completed = startedActivites[requestCode];
					startedActivites.Remove(requestCode);
				}
			}
			// The callback runs after its entry is removed and outside the lock, so it can safely
			// start another activity itself.
			if(completed != null)
			{
				// execute the completed action
				completed();
			}
		}
	}
}
