using Xamarin.Forms;

namespace Xamarin.Velsavel.Services
{
    /// <summary>
    /// Gives the display's height and width as one Xamarin.Forms Size.
    /// </summary>
    public interface IDisplayService
    {
        /// <summary>
        /// Return a size object with the Height and Width of the display
        /// </summary>
        /// <returns></returns>
        Size GetDisplaySize();
    }
}
