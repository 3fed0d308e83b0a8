/*
 * Exception holding a message and optionally the inner exception behind it; both constructors
 * simply forward to Exception.
 */
using System;

namespace Velsavel.Data
{
	public class VelsavelDatabaseException : Exception
	{
		public VelsavelDatabaseException(string message) : base(message) { }
		public VelsavelDatabaseException(string message, Exception innerException) : base(message, innerException) { }
	}
}
