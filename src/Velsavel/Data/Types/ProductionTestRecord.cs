/*
 * Records a production test of one serial of a product revision with its status and notes, indexed
 * by product code.
 */
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    public class ProductionTestRecord : StoredPreferencesManagementTable
    {
        [Index, SQLite.Indexed]
        public string ProductCode { get; set; }
        public string Revision { get; set; }
        public string Serial { get; set; }
        public string Status { get; set; }
        public string Notes { get; set; }
    }
}
