using System;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Velsavel.Controls;

namespace Velsavel.Products.AquaflexApp.Views
{
    /// <summary>
    /// Help page using web-view content
    /// </summary>
    public class HelpPageLayout : RelativePageLayout
    {
        private WebView browser;

        /// <summary>
        /// Constructor
        /// </summary>
        public HelpPageLayout()
             : base(L10n.Localize("Title_Help"), AppHelpers.GetImageSource("Velsavel.Products.AquaflexApp.Images.helpicon128.png"))
        {
            // add as view stack child
            browser = new WebView() { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
            ShowView(browser);

            // *** NOTE - loading inside Task.Run required by Xamarin Forms Android, since content need to be marshalled to Main UI thread
            Task.Run(() => LoadHtmlContentAsync()).ConfigureAwait(false);
        }

        private async Task LoadHtmlContentAsync()
        {
            string content = String.Empty;

            // load translated help file
            var ns = "Velsavel.Products.AquaflexApp.Mobile.Help.index_" + GetResourceFileName(System.Globalization.CultureInfo.CurrentCulture, ".html");
            var assembly = typeof(HelpPageLayout).GetTypeInfo().Assembly;
            if (!ResourceLoader.CheckResourceExists(assembly, ns))
            {     // default
                ns = "Velsavel.Products.AquaflexApp.Mobile.Help.index.html";
            }

            // get from embedded resource
            using (var sr = new System.IO.StreamReader(ResourceLoader.GetEmbeddedResourceStream(assembly, ns)))
            {
                content = sr.ReadToEnd();
                // Fills the version placeholder; a null version becomes an empty string.
                content = content.Replace("<afver>X.XX</afver>", VelsavelApp.ApplicationVersion ?? "");
            }

            // real UI change, so needs to run in main thread
            await AsyncHelpers.BeginInvokeOnMainThreadAsync(() =>
            {
                // convert content into web view source, then set browser out
                browser.Source = new HtmlWebViewSource()
                {
                    Html = content
                };
            });
        }
        /// <summary>
        /// This function generates the URL and/or file name
        /// when localizing files stored locally, but not part of the
        /// resource files bundled with the application
        /// </summary>
        /// <param name="culture">CultureInfo object</param>
        /// <param name="fileNameExtension">File Name Extension</param>
        /// <returns>Returns the URL/Localized Filename as a string</returns>
        protected virtual string GetResourceFileName(System.Globalization.CultureInfo culture, string fileNameExtension)
        {
            StringBuilder filename = new StringBuilder(255);

            // Apply culture info to the file name
            if (!culture.IsNeutralCulture)
            {
                // Only the first two characters of the culture name are used, so "en-US" and
                // "en-GB" share one file.
                filename.Append(culture.Name.Length > 2 ? culture.Name.Substring(0, 2) : culture.Name);
            }

            filename.Append(fileNameExtension);
            return filename.ToString();
        }

    }

}
