/*
 * Delegate signature that turns a DateTime into a double.
 */
using System;

namespace Velsavel.Data
{
	public delegate double DateTimeConverter(DateTime value);
}
