/*
 * Catalogue entry for a product code with category, cost and description; code and category are
 * indexed under both attribute sets.
 */
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    public class ProductProfile : StoredPreferencesManagementTable
    {
        [Index, SQLite.Indexed]
        public string ProductCode { get; set; }
        [Index, SQLite.Indexed]
        public string Category { get; set; }
        public double Cost { get; set; }
        public string Description { get; set; }
    }
}
