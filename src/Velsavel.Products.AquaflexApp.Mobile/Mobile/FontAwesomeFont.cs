namespace Velsavel.Products.AquaflexApp.Mobile
{
    /// <summary>
    /// Font Awesome icon fonts, can be used on xaml property e.g. Text.
    /// These are not extactly complete, but provide minimalistic solution
    /// to show appicon images.
    /// http://fortawesome.github.io/Font-Awesome/cheatsheet/
    /// </summary>
    public class FontAwesomeFont
    {
        /// <summary>
        /// These are icon code points. They render as icons only on a control whose FontFamily is
        /// the Font Awesome font.
        /// </summary>
        public const string Bluetooth = "\uf293"; // fa-bluetooth
        public const string ChevronRight = "\uF054"; // fa-chevron-right
        public const string ChevronLeft = "\uF053";
        public const string WiFi = "\uF1EB"; // wi-fi signal
        public const string Chart = "\uF080"; // fa-chart

    }

}
