namespace Xamarin.Velsavel.Controls
{
    /// <summary>
    /// Orientation of the screen.
    /// </summary>
    public enum ViewOrientation
    {
        /// <summary>
        /// Values are numbered explicitly, so stored numbers keep their meaning.
        /// </summary>
        Portrait = 0,
        Landscape = 1
    }
}
