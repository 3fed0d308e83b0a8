using System;
using System.Threading.Tasks;

namespace Velsavel
{
    /// <summary>
    /// The project's debug output: messages go to the debug listeners, errors and exceptions also to the error output
    /// </summary>
    public static class Debug
    {
        public static void Write(string message)
        {
            System.Diagnostics.Debug.Write(message);
        }

        public static void WriteLine(string format, params object[] args)
        {
            System.Diagnostics.Debug.WriteLine(Format(format, args));
        }

        public static void Info(string format, params object[] args)
        {
            System.Diagnostics.Debug.WriteLine(Format(format, args));
        }

        public static void Error(string format, params object[] args)
        {
            var message = Format(format, args);
            System.Diagnostics.Debug.WriteLine(message);
            Console.Error.WriteLine(message);
        }

        public static void Fail(string format, params object[] args)
        {
            // The prefix goes in front of the format, so the same args still fill its
            // placeholders.
            Error("FAIL: " + format, args);
        }

        public static void WriteException(Exception exception, string where = null)
        {
            Error("{0}{1}", where != null ? where + ": " : "", exception);
        }

        /// <summary>
        /// Reports the exception of a faulted task; does nothing for a task that did not fault
        /// </summary>
        public static void WriteException(Task task, string where = null)
        {
            if (task != null && task.IsFaulted)
            {
                // GetBaseException unwraps the AggregateException the task holds, so the innermost
                // error is reported.
                WriteException(task.Exception.GetBaseException(), where);
            }
        }

        static string Format(string format, object[] args)
        {
            // With no args the text is used as is, so a message containing braces does not throw
            // as a bad format string.
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }
    }
}
