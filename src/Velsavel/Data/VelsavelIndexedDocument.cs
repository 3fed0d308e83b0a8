/*
 * Plain record describing one indexed item: its table type and id, owning company, title, body,
 * tags, metadata and optional GPS position.
 */
namespace Velsavel.Data
{
    public class VelsavelIndexedDocument
    {
        public string TableType { get; set; }
        public int? Id { get; set; }
        public int? CompanyId { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public string Tags { get; set; }
        public string Metadata { get; set; }
        public double? GPSLat { get; set; }
        public double? GPSLong { get; set; }
        public double? GPSAccuracy { get; set; }
    }
}
