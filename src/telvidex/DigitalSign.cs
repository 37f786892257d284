/*
 * Puts signing, challenge authentication, a self-check and OCSP validation behind one class that
 * checks arguments and then delegates: data and PDF signing go to a FirmaE instance, challenges to
 * Autenticacion, the self-check to Autochequeo, and certificate lookup and OCSP to static
 * ModuloCriptografico methods. It also holds one certificate in the public certificado field and
 * reads holder details from its Subject string by comma position, with isDNIE choosing between the
 * DNIe layout and the other layout. Every Obtener* accessor needs certificado set first, by
 * CargarDatosDNIe or by assigning the field, and throws ArgumentNullException otherwise.
 * Exceptions from the delegates reach the caller.
 */
using System;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace telvidex
{
    public class DigitalSign
    {
        Autenticacion autenticacion;
        Autochequeo autochequeo;
        FirmaE firma;
        /// <summary>
        /// Public, so callers may assign it directly as well as through CargarDatosDNIe; every
        /// Obtener* accessor reads it.
        /// </summary>
        public X509Certificate2 certificado;
        /// <summary>
        /// Becomes true only when CargarDatosDNIe succeeds; while false the accessors use the
        /// non-DNIe positions, including when certificado was assigned from outside.
        /// </summary>
        private bool isDNIE;

        /// <summary>
        /// Creates the three helpers once, and all later calls on this instance share them.
        /// </summary>
        public DigitalSign()
        {
            autenticacion = new Autenticacion();
            firma = new  FirmaE();
            autochequeo = new Autochequeo();
           
        }


        /// <summary>
        /// Método que carga los datos del certificado que se vaya a utilizar más adelante
        /// </summary>
        bool CargarDatosDNIe()
        {
            // Any failure while fetching the authentication certificate becomes a false return,
            // and certificado and isDNIE keep their previous values because the assignments come
            // after the lookup.
            try
            {
                certificado = ModuloCriptografico.ObtenerCertificadoDNIe("AUTENTICACIÓN");
                isDNIE = true;
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Método que devuelve el nombre del certificado
        /// </summary>
        public string ObtenerNombre()
        {
            if (certificado == null)
            {
                throw new ArgumentNullException("Debe cargar los datos del certificado");
            }

            // Split ignores quoting, so a comma inside a quoted value also splits; the indices
            // below are fixed positions in the Subject string, and a subject with fewer components
            // throws IndexOutOfRangeException.
            var parts = certificado.Subject.Split(new Char[] { ',' });
            if (isDNIE)
            {
                // DNIe layout takes the third component; for example " G=CCC" becomes "CCC" once
                // the prefix is removed and the leading space trimmed.
                return parts[2].Replace("G=", "").TrimStart();
            }
            else
            {
                // The non-DNIe layout reads the given name from the fourth component instead.
                return parts[3].Replace("G=", "").TrimStart();
            }
        }

        /// <summary>
        /// Método que devuelve los apellidos del certificado
        /// </summary>
        public string ObtenerApellidos()
        {
            if (certificado == null)
            {
                throw new ArgumentNullException("Debe cargar los datos del certificado");
            }

            var parts = certificado.Subject.Split(new Char[] { ',' });
            if (isDNIE)
            {
                // Keeps only the first component's text up to its first comma; for example a first
                // component CN="AAA BBB yields AAA BBB, and no trim is needed because the first
                // component has no leading space.
                return parts[0].Replace("CN=\"", "");
            }
            else
            {
                // Non-DNIe layout: the fifth component with its SN= prefix stripped.
                return parts[4].Replace("SN=", "").TrimStart();
            }
        }


        /// <summary>
        /// Método que devuelve el NIF del certificado
        /// </summary>
        public string ObtenerNIF()
        {
            if (certificado == null)
            {
                throw new ArgumentNullException("Debe cargar los datos del certificado");
            }

            var parts = certificado.Subject.Split(new Char[] { ',' });
            if (isDNIE)
            {
                // DNIe layout reads the fifth component; the non-DNIe branch reads the same kind
                // of value from the second component.
                return parts[4].Replace("SERIALNUMBER=", "").TrimStart();
            }
            else
            {
                return parts[1].Replace("SERIALNUMBER=", "").TrimStart();
            }
        }


        /// <summary>
        /// Método que devuelve el cargo de la persona
        /// </summary>
        public string ObtenerCargo()
        {
            if (certificado == null)
            {
                throw new ArgumentNullException("Debe cargar los datos del certificado");
            }
            var parts = certificado.Subject.Split(new Char[] { ',' });
            if (isDNIE)
            {
                // The DNIe branch never reads parts and returns an empty string.
                return "";
            }
            else
            {
                // Non-DNIe layout: the third component with T= removed.
                return parts[2].Replace("T=", "").TrimStart();
            }
        }

        /// <summary>
        /// Método que devuelve la empresa en caso de que el certificado sea corporativo.
        /// </summary>
        public string ObtenerEmpresa()                          
        {
            if (certificado == null)
            {
                throw new ArgumentNullException("Debe cargar los datos del certificado");
            }
            var parts = certificado.Subject.Split(new Char[] { ',' });
            if (isDNIE)
            {
                // As for the position, the DNIe branch returns an empty string without indexing.
                return "";
            }
            else
            {
                // This needs at least nine components, because the organisation is read from index
                // 8.
                return parts[8].Replace("O=", "").TrimStart();
            }

        }

        /// <summary>
        /// Método que devuelve el número de serie del certificado
        /// </summary>
        public byte[] ObtenerSerialNumber()
        {
            if (certificado == null)
            {
                throw new ArgumentNullException("Debe cargar los datos del certificado");
            }
            // GetSerialNumber returns the bytes in little-endian order, which is the reverse of
            // the usual hexadecimal rendering of the serial.
            return certificado.GetSerialNumber();
        }

        /// <summary>
        /// Método que devuelve la fecha de caducidad del certificado
        /// </summary>
        public DateTime ObtenerNotAfter()
        {
            if (certificado == null)
            {
                throw new ArgumentNullException("Debe cargar los datos del certificado");
            }
            // X509Certificate2 reports NotAfter in local time, and that value is returned as is.
            return certificado.NotAfter;
        }

        /// <summary>
        /// Método que devuelve la fecha de expedición del certificado
        /// </summary>
        public DateTime ObtenerNotBefore()
        {
            if (certificado == null)
            {
                throw new ArgumentNullException("Debe cargar los datos del certificado");
            }
            return certificado.NotBefore;
        }

        /// <summary>
        /// Método que devuelve el subject del certificado
        /// </summary>
        public string ObtenerSubject()
        {
            if (certificado == null)
            {
                throw new ArgumentNullException("Debe cargar los datos del certificado");
            }
            return certificado.Subject;
        }

        /// <summary>
        /// Método que devuelve el hash del certificado
        /// </summary>
        public string ObtenerHashTCARD()
        {
            if (certificado == null)
            {
                throw new ArgumentNullException("Debe cargar los datos del certificado");
            }
            // Returns the SHA-1 hash of the certificate as a hexadecimal string.
            return certificado.GetCertHashString();
        }

        /// <summary>
        /// Método que devuelve el certificado de autenticación o el certificado de firma en función del parámetro de entrada.
        /// </summary>
        /// <param name="tipoCertificado">Indica que tipo de certificado queremos obtener</param>
        X509Certificate2 ObtenerCertificado(string tipoCertificado)
        {

            if (tipoCertificado == null)
            {
                throw new ArgumentNullException("Los datos de entrada no pueden tener valor null");
            }
            // Only these two exact strings are accepted; the comparison is ordinal and
            // case-sensitive, so the accented Ó must match and "autenticación" is rejected.
            if (!tipoCertificado.Equals("AUTENTICACIÓN") && !tipoCertificado.Equals("FIRMA"))
            {
                throw new ArgumentException("Tipo de certificado no válido");
            }
            X509Certificate2 card = null;
            try
            {
                // Exceptions from the lookup reach the caller; only a null result is turned into
                // DNIeKeyStoreException below.
                card = ModuloCriptografico.ObtenerCertificadoDNIe(tipoCertificado);        
            }
            catch (Exception e)
            {
                   throw e;
            }
            if (card == null)
            {
                throw new DNIeKeyStoreException("Problema con el almacén de certificados");
            }

            return card;
        }

        /// <summary>
        /// Método que se autentica frente a un servicio en función de un reto que se envía
        /// </summary>
        /// <param name="reto">datos con el reto que se firmará</param>
        /// <returns>Resultado de la autenticación</returns>
        bool Autenticar(byte[] reto)
        {
            // Null and empty challenges are rejected before the Autenticacion helper is called.
            if (reto == null)
            {
                throw new ArgumentNullException("los datos de entrada no pueden tener valor nulo");
            }
            if (reto.Length == 0)
            {
                throw new ArgumentException("longitud de entrada de datos no válida");
            }
            bool correcto = false;
            try
            {
                correcto = autenticacion.Autenticar(reto);
            }
            catch (Exception e)
            {
                 throw e;
            }

            return correcto;
        }

        /// <summary>
        /// Rejects null arguments and empty byte arrays, then leaves it to the Autenticacion helper
        /// to decide whether retoFirmado matches reto under the given certificate.
        /// </summary>
        bool ComprobarRetoFirmadoAutenticacion(byte[] retoFirmado, byte[] reto, X509Certificate2 certificado)
        {
            if (reto == null || retoFirmado == null || certificado == null)
            {
                throw new ArgumentNullException("los datos de entrada no pueden tener valor null");
            }
            if (reto.Length == 0 || retoFirmado.Length == 0)
            {
                throw new ArgumentException("longitud de datos de entrada no válidos");
            }
            bool resultado = false;
            try
            {
                resultado = autenticacion.ComprobarRetoFirmado(retoFirmado, reto, certificado);
            }
            catch (Exception e)
            {
                 throw e;
            }

            return resultado;
        }

        /// <summary>
        /// Applies the same null and empty checks as Autenticar, then returns the bytes that the
        /// Autenticacion helper produces for this challenge.
        /// </summary>
        byte[] FirmarRetoAutenticacion(byte[] reto)
        {
            if (reto == null)
            {
                throw new ArgumentNullException("los datos de entrada no pueden tener valor nulo");
            }
            if (reto.Length == 0)
            {
                throw new ArgumentException("longitud de datos de entrada no válidos");
            }
            try
            {
                return autenticacion.FirmarReto(reto);
            }
            catch (Exception e)
            {
                 throw e;
            }

        }

        /// <summary>
        /// Rejects null or empty data, then signs through FirmaE.Firmar, which checks drivers and
        /// the card connection and uses the DNIe FIRMA certificate.
        /// </summary>
        byte[] Firmar(byte[] datos)
        {
            if (datos == null)
            {
                throw new ArgumentNullException("los datos de entrada no pueden tener valor nulo");
            }
            if (datos.Length == 0)
            {
                throw new ArgumentException("longitud de datos de entrada no válidos");
            }

            byte[] firmado = null;
            try
            {
                firmado = firma.Firmar(datos);
            }
            catch (Exception e)
            {
                 throw e;
            }

            return firmado;
        }

        /// <summary>
        /// Rejects nulls and empty arrays before FirmaE.VerificarFirma, which must use the same
        /// SHA-1 pre-hash as Firmar for a signature to verify.
        /// </summary>
        bool VerificarFirma(byte[] datosFirmados, byte[] datos, X509Certificate2 certificado) {

            if (datos == null || datosFirmados == null || certificado == null)
            {
                throw new ArgumentNullException("los datos de entrada no pueden tener valor null");
            }
            if (datosFirmados.Length == 0 || datos.Length == 0)
            {
                throw new ArgumentException("longitud de datos de entrada no válidos");
            }

            bool correcto = false;
            try
            {
                correcto = firma.VerificarFirma(datosFirmados, datos, certificado);
            }
            catch (Exception e)
            {
                 throw e;
            }

            return correcto;
        }

        /// <summary>
        /// Validates both paths and the signature rectangle, then signs through FirmaE; the proxy
        /// arguments are passed along unchanged.
        /// </summary>
        public void FirmarPAdES(string pdfOrigen, string pdfDestino, string motivo, string localizacion, string contacto, float llx, float lly, float urx, float ury, X509Certificate2 cert = null, bool hasManualProxy = false, string ipProxy = "", string user = "", string password = "")
        {
            if (pdfOrigen == null || pdfDestino == null)
            {
                throw new ArgumentNullException("los datos de entrada no pueden tener valor null");
            }
            if (pdfOrigen.Length == 0 || pdfDestino.Length == 0)
            {
                throw new ArgumentException("longitud de datos de entrada no válidos");
            }
            // Rectangle rule: the all-zero rectangle is refused here and any negative coordinate
            // is refused below; for example (0, 0, 200, 80) passes, because only the case where
            // all four are zero is refused.
            if (llx == 0 && lly == 0 && urx == 0 && ury == 0)
            {
                throw new ArgumentException("Longitud de datos de entrada no válida");
            }
            if (llx < 0 || lly < 0 || urx < 0 || ury < 0)
            {
                throw new ArgumentException("Longitud de datos de entrada no válida");
            }
            try
            {
                // A null cert selects the FirmaE overload that reads the DNIe FIRMA certificate;
                // otherwise the caller's certificate is used.
                if (cert == null)
                {
                    firma.FirmarPAdES(pdfOrigen, pdfDestino, motivo, localizacion, contacto, llx, lly, urx, ury, hasManualProxy, ipProxy, user, password);
                }
                else
                {
                    firma.FirmarPAdES(pdfOrigen, pdfDestino, motivo, localizacion, contacto, llx, lly, urx, ury, cert, hasManualProxy, ipProxy, user, password);
                }
            }
            catch (Exception e)
            {
                throw e;
            }

        }

        /// <summary>
        /// Rejects a null or empty path, then returns FirmaE's verdict, which is true only if every
        /// signature in the file passes.
        /// </summary>
        bool VerificarFirmaPAdES(string ficheroPDFfirmado)
        {
            if (ficheroPDFfirmado == null)
            {
                throw new ArgumentNullException("los datos de entrada no pueden tener valor null");
            }
            if (ficheroPDFfirmado.Length == 0)
            {
                throw new ArgumentException("longitud de datos de entrada no válidos");
            }

            bool correcto = false;
            try
            {
                correcto = firma.VerificarFirmaPAdES(ficheroPDFfirmado);
            }
            catch (Exception e)
            {
                throw e;
            }

            return correcto;
        }

        /// <summary>
        /// Checks cert for null, discards the out value and returns the OCSP status name as text,
        /// for example "Good".
        /// </summary>
        internal string ValidacionCertificadoOCSP(X509Certificate2 cert, bool hasProxy, string ipProxy, string user, string password)
        {
            if (cert == null)
            {
                throw new ArgumentNullException("los datos de entrada no pueden tener valor null");
            }
            string ultimaActulizacion = "";

            return ModuloCriptografico.OCSP_validation(cert, out ultimaActulizacion, hasProxy, ipProxy, user, password).ToString();
        }

        /// <summary>
        /// Overload with no proxy settings that returns the OCSPStatus value itself and discards
        /// the out value.
        /// </summary>
        internal ModuloCriptografico.OCSPStatus ValidacionCertificadoOCSP(X509Certificate2 cert)
        {
            string ultimaActulizacion = "";

            return ModuloCriptografico.OCSP_validation(cert, out ultimaActulizacion, false, null, null, null);
        }

        /// <summary>
        /// Returns the result of the Autochequeo helper unchanged.
        /// </summary>
        string RealizarAutochequeo()
        {
            return autochequeo.ComprobarSO();
        }
    }
}
