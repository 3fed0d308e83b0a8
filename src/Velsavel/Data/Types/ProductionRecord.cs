/*
 * Single production record table covering both test and dispatch entries, told apart by RecordType
 * and indexed by product code and record type.
 */
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    public class ProductionRecord : StoredPreferencesManagementTable
    {
        [Index, SQLite.Indexed]
        public string ProductCode { get; set; }

        [Index, SQLite.Indexed]
        public ProductionRecordType RecordType { get; set; }
        public string Revision { get; set; }
        public string Serial { get; set; }
        public string Status { get; set; }
        public string Notes { get; set; }

        public enum ProductionRecordType
        {
            /// <summary>
            /// Values start at 1, so a RecordType left at default 0 matches neither member.
            /// </summary>
            Test = 1,
            Dispatch = 2
        } 
    }
}
