/*
 * Runs an action on the UI thread through Device.BeginInvokeOnMainThread and returns a Task that
 * callers can await. The Task completes once the action returns, or faults with whatever exception
 * the action threw.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace Velsavel.Products.AquaflexApp
{
    public class AsyncHelpers
    {
        public static Task BeginInvokeOnMainThreadAsync(Action action)
        {
            var completitionSource = new TaskCompletionSource<object>();

            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    action();
                    completitionSource.SetResult(null);
                }
                catch (Exception e)
                {
                    completitionSource.SetException(e);
                }
            });

            return completitionSource.Task;
        }
    }
}
