/*
 * Exception that DigitalSign.ObtenerCertificado throws when the certificate lookup returns null;
 * its empty, message, message-plus-inner and serialization constructors only forward to
 * ApplicationException.
 */
using System;
using System.Runtime.Serialization;

namespace telvidex
{
    public class DNIeKeyStoreException : System.ApplicationException
    {
	    // Exception constructor

	    public DNIeKeyStoreException() 
	    {
        }

	    public DNIeKeyStoreException(string message) : base(message) 
	    {
        }

        public DNIeKeyStoreException(string message, Exception inner) : base(message, inner)
        {
        }
       protected DNIeKeyStoreException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
