/*
 * Exception that FirmaE.Firmar throws when ModuloCriptografico.libreriasDNIeCargadas returns
 * false, checked before any card connection; its empty, message, message-plus-inner and
 * serialization constructors forward to ApplicationException.
 */
using System;
using System.Runtime.Serialization;

namespace telvidex
{
    public class DNIeDriversNotFoundException : System.ApplicationException
    {
	    // Exception constructor

	    public DNIeDriversNotFoundException()
        { 
        }

	    public DNIeDriversNotFoundException(string message) : base(message) 
	    {
        }

	    public DNIeDriversNotFoundException(string message,Exception inner) : base(message, inner)
        {
        }

        protected DNIeDriversNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
