/*
 * Implements IErrorReporting for Android. GetTempPath returns the directory given by
 * Path.GetTempPath, and WriteReport queues its handling on the main UI thread.
 */
using System;
using System.IO;
using Xamarin.Forms;

namespace Velsavel.Products.AquaflexApp.Droid
{
    public class ErrorReporting_Android : IErrorReporting
    {
        public void WriteReport(Exception ex)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
            });
        }

        public string GetTempPath()
        {
            return Path.GetTempPath();
        }
    }
}
