namespace Xamarin.Velsavel.Controls
{
    /// <summary>
    /// Visibility state of the keyboard.
    /// </summary>
    public enum KeyboardState
    {
        Visible = 0,
        Hidden = 1,
        /// <summary>
        /// Alias of Visible, so both names compare equal and share value 0.
        /// </summary>
        Shown = Visible
    }
}
