using System;

namespace Resto.Front.Api.IxteTra
{
    public class TravelineCancelException : Exception
    {
        public TravelineCancelException() : base()
        {
        }

        public TravelineCancelException(string message) : base(message)
        {
        }

        public TravelineCancelException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
