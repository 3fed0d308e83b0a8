using System.Globalization;
using Velsavel.Products.AquaflexApp.Resx;

namespace Velsavel.Products.AquaflexApp
{
    /// <summary>
    /// The app's texts in the user's language, from the AppResources strings
    /// </summary>
    public static class L10n
    {
        public static CultureInfo LocaleCulture
        {
            get { return CultureInfo.CurrentUICulture; }
        }

        /// <summary>
        /// The text of the key; the comment is for the translators
        /// </summary>
        public static string Localize(string key, object comment = null)
        {
            var text = AppResources.ResourceManager.GetString(key, LocaleCulture);
            // An unknown key returns the key itself, so the text is never null.
            return text ?? key;
        }
    }
}
