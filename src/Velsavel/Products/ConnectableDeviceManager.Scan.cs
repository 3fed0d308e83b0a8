using System.Collections.Generic;
using System.Linq;

namespace Velsavel.Products
{
    public partial class ConnectableDeviceManager
    {
        /// <summary>
        /// Scans for the devices; run by ScanAsync on a worker thread
        /// </summary>
        protected virtual IEnumerable<ConnectableDevice> Scan()
        {
            // The base scan finds nothing; subclasses override this to return the devices they
            // find.
            return Enumerable.Empty<ConnectableDevice>();
        }
    }
}
