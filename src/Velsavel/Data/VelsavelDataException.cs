/*
 * Exception with a message and, optionally, a wrapped cause; both constructors only pass their
 * arguments to Exception.
 */
namespace Velsavel.Data
{
    using System;

    public class VelsavelDataException : Exception
    {
        public VelsavelDataException(string message) : base(message) { }
        public VelsavelDataException(string message, Exception innerException) : base(message, innerException) { }
    }
}
