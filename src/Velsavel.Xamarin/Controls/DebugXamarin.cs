using System.Diagnostics;

namespace Xamarin.Velsavel.Controls
{
    /// <summary>
    /// Debug output of the layouts.
    /// </summary>
    public static class DebugXamarin
    {
        /// <summary>
        /// Writes a formatted line to the debug output.
        /// </summary>
        public static void Write(string format, params object[] args)
        {
            // Because the text goes through string.Format, literal braces in it must be doubled.
            Debug.WriteLine(string.Format(format, args));
        }
    }
}
