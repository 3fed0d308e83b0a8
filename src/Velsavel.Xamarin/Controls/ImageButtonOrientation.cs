namespace Xamarin.Velsavel.Controls
{
    /// <summary>
    /// Orientation between the image and text of an image button.
    /// </summary>
    public enum ImageButtonOrientation
    {
        ImageToLeft = 0,
        ImageOnTop = 1,
        ImageToRight = 2,
        ImageOnBottom = 3,
        /// <summary>
        /// Alias of ImageToRight, so both names share value 2.
        /// </summary>
        TextLeft = ImageToRight
    }
}
