namespace Velsavel.Products.AquaflexApp.Mobile.Services
{
    /// <summary>
    /// Shows a short message over the app
    /// </summary>
    public interface IToastService
    {
        /// <summary>
        /// Shows the given text briefly over the app.
        /// </summary>
        void ShowMessage(string message);
    }
}
