using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
    /// <summary>
    /// Defines a view that is told about the page containing it.
    /// </summary>
    public interface IVelsavelView
    {
        #region Methods

        /// <summary>
        /// Set the page for the view
        /// </summary>
        /// <param name="page"></param>
        void OnPageSet(Page page);

        #endregion // Methods
    }
}
