/*
 * Declares AquaflexWifiConnectableDevice, a ConnectableLogger subtype with only an empty
 * constructor.
 */
using Velsavel.Data;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp.Models;

namespace Velsavel.Products.AquaflexApp.Models
{
	public class AquaflexWifiConnectableDevice : ConnectableLogger
	{
		public AquaflexWifiConnectableDevice()
		{

        }
		
	}
}
