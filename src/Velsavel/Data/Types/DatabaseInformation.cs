/*
 * Holds one database version row and one cached configuration blob per logger serial number. Each
 * stored type carries both the ServiceStack and the SQLite attribute sets, so either mapper sees
 * the same keys. VersionNumber is computed from Version and excluded from both tables.
 */
using System;
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    /// <summary>
    /// Database information for software version number checking
    /// </summary>
    public class DatabaseInformation
    {
        [PrimaryKey, AutoIncrement, SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public DateTime Created { get; set; }
        public string CreatedBy { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Notes { get; set; }

        [Ignore, SQLite.Ignore]
        public double VersionNumber
        {
            get
            {
                double num = 0;
                // TryParse writes 0 on failure, so a null or non-numeric Version such as "1.2.3"
                // yields 0 instead of throwing.
                double.TryParse(Version, out num);
                return num;
            }
        }
    }

    public class LoggerUploadedConfig
    {
        [PrimaryKey, SQLite.PrimaryKey]
        public string Sn { get; set; }

        public byte[] ConfigBlob { get; set; }

        public DateTime? ConfigUpdatedDateTimeUtc { get; set; }
    }
}
