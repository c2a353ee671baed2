/*
 * Exception type with the three usual constructors, each passing message and inner exception
 * straight to Exception.
 */
using System;

namespace Resto.Front.Api.IxteTra
{
    public class TravelineCancelException : Exception
    {
        public TravelineCancelException() { }
        public TravelineCancelException(string message) : base(message) { }
        public TravelineCancelException(string message, Exception innerException) : base(message, innerException) { }
    }
}
