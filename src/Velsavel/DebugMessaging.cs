/*
 * Debug severity levels and a format-style message writer delegate.
 */
namespace Velsavel
{
	public enum DebugLevel
    {
        Info,
        Warning,
        Error,
        Critical
    }

	public delegate void DebugWriteDelegate(string message, params object[] args);
}
