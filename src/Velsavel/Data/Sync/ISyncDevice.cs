/*
 * Describes a sync device by identity and hardware strings. StartSync takes a database manager and
 * a cancellation token and asynchronously yields sensor profiles.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace Velsavel.Data.Sync
{
    public interface ISyncDevice
    {
        string Uuid { get; }

        string Name { get; }

        string Class { get; }

        string DeviceType { get; }
		
		string Manufacturer { get; }
		
		string Description { get; }
		
		string Hardware { get; }
		
		string SerialNumber { get; }

        Task<List<Types.SensorProfile>> StartSync(IDbManager dbManger, CancellationToken cancelToken);
    }
}
