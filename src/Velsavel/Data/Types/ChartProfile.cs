/*
 * Stores a chart layout, optionally linked to a UserProfile, as a row whose two trace lists are
 * held as JSON strings. Get methods deserialise the string on every call and fall back to an empty
 * list when that yields null, so edits to the returned list are not stored until passed back
 * through a Set or Add method. Add methods read the list, update a matching entry or append, then
 * serialise the whole list back.
 */
using ServiceStack.DataAnnotations;
using ServiceStack.Text;
using ServiceStack;
using Velsavel.Data.Types;
using System.Collections.Generic;
using System.Linq;

namespace Velsavel.Data.Types
{
	public class ChartProfile : StoredPreferencesManagementTable
	{
		[References(typeof(UserProfile))]
		public int? UserProfileId {
			get;
			set;
		}

		public string Name {
			get;
			set;
		}

		public string SensorTracesInfo {
			get;
			set;
		}

		public string StaticTracesInfo {
			get;
			set;
		}

		public void SetSensorTraces(IEnumerable<ChartProfileTrace> traces)
		{
			this.SensorTracesInfo = traces.ToJson ();
		}

		public IEnumerable<ChartProfileTrace> GetSensorTraces()
		{
            return this.SensorTracesInfo.FromJson<List<ChartProfileTrace>>() ?? new List<ChartProfileTrace>();
		}

		public void AddSensorTrace(ChartProfileTrace trace)
		{
            var sensorTraceList = this.SensorTracesInfo.FromJson<List<ChartProfileTrace>>() ?? new List<ChartProfileTrace>();

            // A sensor trace is identified by Uid together with DataIndex; on a match only Colour
            // is copied, and the other fields of the incoming trace are dropped.
            var update = sensorTraceList.Where (q => q.Uid == trace.Uid && q.DataIndex == trace.DataIndex).FirstOrDefault ();
			if (update != null)
			{
				update.Colour = trace.Colour;
			}
			else
			{
                sensorTraceList.Add (trace);
			}
            this.SensorTracesInfo = sensorTraceList.ToJson();
		}

		public void SetStaticTraces(IEnumerable<ChartProfileStaticTrace> traces)
		{
			this.StaticTracesInfo = traces.ToJson ();
		}

		public IEnumerable<ChartProfileStaticTrace> GetStaticTraces()
		{
            return this.StaticTracesInfo.FromJson<List<ChartProfileStaticTrace>>() ?? new List<ChartProfileStaticTrace>();
		}

		public void AddStaticTrace(ChartProfileStaticTrace trace)
		{
            var staticTraceList = this.StaticTracesInfo.FromJson<List<ChartProfileStaticTrace>>() ?? new List<ChartProfileStaticTrace>();

            // A static trace matches on Name or on YValue, so adding one at an existing YValue
            // under a new name renames that entry instead of adding another.
            var update = staticTraceList.Where (q => q.Name == trace.Name || q.YValue == trace.YValue).FirstOrDefault ();
			if (update != null)
			{
				update.YValue = trace.YValue;
				update.Name = trace.Name;
				update.Colour = trace.Colour;
			}
			else
			{
                staticTraceList.Add (trace);
			}
            this.StaticTracesInfo = staticTraceList.ToJson();
		}
	}
}
