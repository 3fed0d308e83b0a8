using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
    /// <summary>
    /// Font sizes and colours of the controls (the same values as the app's AppHelpers).
    /// </summary>
    public static class ViewConstants
    {
        public static readonly Color FontColor = Color.Black;
        public static readonly Color FontColorItemDescription = Color.Gray;

        /// <summary>
        /// Re-evaluated on each read. Phone sizes are two below the tablet sizes.
        /// </summary>
        public static double FontSizeItemTitle { get { return Device.Idiom == TargetIdiom.Phone ? 16 : 18; } }
        public static double FontSizeItemDescription { get { return Device.Idiom == TargetIdiom.Phone ? 12 : 14; } }
    }
}
