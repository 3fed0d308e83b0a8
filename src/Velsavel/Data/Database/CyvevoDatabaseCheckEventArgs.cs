/*
 * Event arguments for a database check: a version string, plus a percentage and message for
 * progress reports.
 */
using System;

namespace Velsavel.Data.Database
{
    public class CyvevoDatabaseCheckEventArgs : EventArgs
    {
        public string Version { get; set; }
    }

    public class CyvevoDatabaseCheckProgressEventArgs : CyvevoDatabaseCheckEventArgs
    {
        public int Percent { get; set; }
        public string Message { get; set; }
    }
}
