/*
 * ScanAsync asynchronously returns the ConnectableDevice instances that a scan finds.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Velsavel.Products
{
    public interface IConnectableDeviceManager
    {
        Task<IEnumerable<ConnectableDevice>> ScanAsync();
    }
}
