namespace Xamarin.Velsavel.Controls
{
    /// <summary>
    /// Orientation between the image and text of a sub menu item.
    /// </summary>
    public enum SubMenuLayoutItemOrientation
    {
        /// <summary>
        /// Values are numbered explicitly, so stored numbers keep their meaning.
        /// </summary>
        ImageToLeft = 0,
        ImageOnTop = 1,
        ImageToRight = 2,
        ImageOnBottom = 3
    }
}
