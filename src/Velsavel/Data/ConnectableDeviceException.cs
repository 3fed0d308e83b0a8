/*
 * Exception type that carries only a message string.
 */
using System;

namespace Velsavel.Data
{
	public class ConnectableDeviceException : Exception
	{
		public ConnectableDeviceException (string message) : base(message)
		{
		}
	}
}
