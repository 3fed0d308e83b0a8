/*
 * Supplies the Android asset folder URL as the base for locally loaded content.
 */
namespace Velsavel.Products.AquaflexApp.Droid
{
    public class BaseUrl_Android : IBaseUrl
    {
        #region IBaseUrl
        public string Get()
        {
            return "file:///android_asset/";
        }
        #endregion
    }
}
