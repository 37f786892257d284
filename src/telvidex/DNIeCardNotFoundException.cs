/*
 * Exception that FirmaE.Firmar throws when ModuloCriptografico.ConectarTarjetaDNIe returns false;
 * its empty, message, message-plus-inner and serialization constructors all forward to
 * ApplicationException.
 */
using System;
using System.Runtime.Serialization;

namespace telvidex
{
    public class DNIeCardNotFoundException : System.ApplicationException
    {
	    // Exception constructor

	    public DNIeCardNotFoundException() 
	    {
        }

	    public DNIeCardNotFoundException(string message) : base(message) 
	    {
        }

        public DNIeCardNotFoundException(string message, Exception inner) : base(message, inner)
        {
        }

        protected DNIeCardNotFoundException(SerializationInfo info,StreamingContext context) : base(info, context)
        {
        }
    }
}
