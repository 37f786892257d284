/*
 * Exception type derived from ApplicationException with the usual four constructors: empty,
 * message, message plus inner exception, and the protected serialization constructor that hands
 * info and context to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace telvidex
{
    public class DNIeACDNIeNotFoundException : System.ApplicationException
    {
        public DNIeACDNIeNotFoundException()
        {
        }

        public DNIeACDNIeNotFoundException(string message) : base(message)
        {
        }

        public DNIeACDNIeNotFoundException(string message, Exception inner) : base(message, inner)
        {
        }

        protected DNIeACDNIeNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
