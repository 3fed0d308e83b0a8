/*
 * Row keyed by Sn, the primary key in both the ServiceStack and SQLite mappings, paired with a
 * config name and an optional update time.
 */
using System;
using ServiceStack.DataAnnotations;
using SQLite;


namespace Velsavel.Data.Types
{
	public class ConfigToLogger
    {
        [ServiceStack.DataAnnotations.PrimaryKey]
        [SQLite.PrimaryKey]
        public string Sn { get; set; }
		public string configName { get; set; }

        public DateTime? ConfigUpdatedDateTimeUtc { get; set; }
    }
}
