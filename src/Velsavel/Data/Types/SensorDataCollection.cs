using System;
using System.Collections.Generic;
using System.Linq;
using Velsavel.Data.Types;

namespace Velsavel.Data.Types
{
	/// <summary>
	/// Maps each profile to its readings; lists need not be sorted, as lookups scan or sort them.
	/// </summary>
	public class SensorDataCollection : Dictionary<SensorProfile, List<ISensorData>>
	{
		public SensorDataCollection ()
		{
		}

		public SensorDataCollection(SensorProfile profile, List<ISensorData> data) : base()
		{
			base.Add (profile, data);
		}

		/// <summary>
		/// Gets the ISensorData value that matches the timestamp for all profiles in this collection.
		/// The value will be null if no data exists in one or more profile in the collection at the specified timestamp.
		/// </summary>
		/// <param name="date">In local time. The data matching this timestamp will be returned</param>
		/// <returns></returns>
		public IDictionary<SensorProfile, ISensorData> this[DateTime date]
		{
			get
			{
				//The data returned here is always the data to the timestamp requested

				int velsavelTimestamp = VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc (date);

				Dictionary<SensorProfile, ISensorData> profileValues = new Dictionary<SensorProfile, ISensorData>();

                // Every profile gets an entry: exact timestamp match only, null when absent, first
                // match when duplicates exist.
                foreach (var profileData in this)
                {
                    profileValues.Add(profileData.Key, profileData.Value.FirstOrDefault(sd => sd.Timestamp == velsavelTimestamp));
                }

				return profileValues;
			}
		}

		public DateTime LatestDataTimestamp()
		{
			int velsavelTimestamp = 0;

			foreach (SensorProfile profile in this.Keys)
			{
				// Sorting makes the last item the newest; empty lists give null and are skipped.
				ISensorData latestDataForProfile = (from d in this[profile]
					                                    orderby d.Timestamp
					                                    select d).LastOrDefault();

				if(latestDataForProfile != null && latestDataForProfile.Timestamp > velsavelTimestamp)
				{
					velsavelTimestamp = latestDataForProfile.Timestamp;
				}
			}

			// With no data in any profile, this converts timestamp 0.
			return Velsavel.Data.Types.SensorData.ConvertTimestamp (velsavelTimestamp);
		}
	}
}
