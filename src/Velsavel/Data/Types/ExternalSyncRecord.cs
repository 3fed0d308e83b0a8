/*
 * Pairs an id from an external source with an internal table row id, with creation and sync times
 * and free-form metadata text.
 */
using System;
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    public class ExternalSyncRecord
    {
        /// <summary>
        /// Starts at -1 before the auto-increment key assigns a value.
        /// </summary>
        private int _id = -1;

        [AutoIncrement, PrimaryKey, SQLite.AutoIncrement, SQLite.PrimaryKey]
        public int Id { get { return _id; } set { _id = value; } }

        public DateTime? Created { get; set; }

        public DateTime? SyncTime { get; set; }

        public string ExternalSource { get; set; }
        public string InternalTable { get; set; }

        /// <summary>
        /// Both ids are capped at 32 characters and indexed, so lookups work from either side.
        /// </summary>
        [Index, StringLength(32), SQLite.Indexed]
        public string ExternalId { get; set; }

        [Index, StringLength(32), SQLite.Indexed]
        public string InternalId { get; set; }

        public string Metadata { get; set; }
    }
}
