/*
 * Plain record describing one sensor kind: an integer id and a Guid, the names of its config and
 * data tables with a table version, maker, model, type name, default units, created and modified
 * times, and comments.
 */
using System;
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    public class SensorType
    {
        public int Id { get; set; }
        public Guid TypeGuid { get; set; }
		public string SensorConfigTableName { get; set; }
        public string SensorDataTableName { get; set; }
        public int TableVersion { get; set; }
        public string Manufacturer { get; set; }
		public string Model { get; set; }
		public string TypeName { get; set; }
		public string DefaultUnits { get; set; }
		public DateTime Created { get; set; }
		public DateTime Modified { get; set; }
		public string Comments { get; set; }
    }
}
