/*
 * Android versions of the mail and toast services. The mail service builds a send intent and
 * starts it through the activity it was given. The toast service shows a long toast on the
 * application context.
 */
using System;

using Android.App;
using Android.Content;
using Android.Widget;
using Velsavel.Products.AquaflexApp.Mobile.Services;

namespace Velsavel.Products.AquaflexApp.Droid
{
    /// <summary>
    /// Sends an email with the phone's mail apps, chosen by the user
    /// </summary>
    public class SendMailService_Android : ISendMailService
    {
        /// <summary>
        /// The activity that starts the mail intent and reports back through its callback.
        /// </summary>
        readonly AppBaseActivity activity;

        public SendMailService_Android(AppBaseActivity activity)
        {
            this.activity = activity;
        }

        public void ComposeMail(string[] to, string subject, string body, string[] attachments, Action<bool> done)
        {
            var intent = new Intent(Intent.ActionSend);
            intent.SetType("text/plain");
            // Recipients are added only when given, so a null list leaves the address field for
            // the user to fill.
            if (to != null)
                intent.PutExtra(Intent.ExtraEmail, to);
            intent.PutExtra(Intent.ExtraSubject, subject);
            intent.PutExtra(Intent.ExtraText, body);
            // Only the first attachment path is sent, as a file Uri; any further paths are
            // ignored.
            if (attachments != null && attachments.Length > 0)
                intent.PutExtra(Intent.ExtraStream, Android.Net.Uri.FromFile(new Java.IO.File(attachments[0])));

            // done is called with true whenever the start callback runs; this service never passes
            // false.
            activity.StartActivity(intent, () => {
                if (done != null)
                    done(true);
            });
        }
    }

    public class ToastService_Android : IToastService
    {
        public void ShowMessage(string message)
        {
            Toast.MakeText(Application.Context, message, ToastLength.Long).Show();
        }
    }
}
