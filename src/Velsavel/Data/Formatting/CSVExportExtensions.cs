/*
 * Stream helpers that run text through string.Format, encode it as UTF-8 with no byte-order mark
 * and write it at the current position, with AppendLine adding CRLF. Literal braces must be
 * doubled even without arguments.
 */
using System.Text;
using System.IO;

namespace Velsavel.Data.Formatting 
{
    public static class CSVExportExtensions
    {

        public static void AppendLine(this Stream s)
        {
            s.AppendLine("");
        }

        public static void AppendLine(this Stream s, string format, params object[] args)
        {
            format = format + "\r\n";
            byte[] t = UTF8Encoding.UTF8.GetBytes(string.Format(format, args));
            s.Write(t, 0, t.Length);
        }

        public static void Append(this Stream s, string format, params object[] args)
        {
            byte[] t = UTF8Encoding.UTF8.GetBytes(string.Format(format, args));
            s.Write(t, 0, t.Length);
        }
    }
}
