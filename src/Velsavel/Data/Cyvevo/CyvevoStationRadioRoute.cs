/*
 * Table row for a station radio route, keyed by an auto-incremented indexed Id and indexed by
 * RadioNumber.
 */
using System;
using ServiceStack.DataAnnotations;
 
namespace Velsavel.Data.Cyvevo
{
	public class CyvevoStationRadioRoute
	{
		[Index]
		[AutoIncrement]
        public int Id { get; set; }

		public DateTime? TimeStamp { get; set; }

		[Index]
		public string RadioNumber { get; set; }

		public int? RoutePriority { get; set; }

		public string RouteString { get; set; }
	}
}
