/*
 * General exception type over ApplicationException whose empty, message, message-plus-inner and
 * protected serialization constructors only pass their arguments to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace telvidex
{
    public class DNIeException : System.ApplicationException
    {
	    // Exception constructor
	    public DNIeException()
	    {
        }

	    public DNIeException(string message) : base(message) 
	    {
        }
       
        public DNIeException(string message, Exception inner) : base(message, inner)
        {
        }

        protected DNIeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
