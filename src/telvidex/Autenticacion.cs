using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace telvidex
{
    /// <summary>
    /// Challenge signatures: proves that the holder of a certificate has its private key (on a card,
    /// signing is what asks for the PIN).
    /// </summary>
    public class Autenticacion
    {
        FirmaE firma = new FirmaE();

        /// <summary>
        /// Signs a fresh random challenge with the certificate's private key and checks the
        /// signature with its public key. A certificate without a private key gives false.
        /// </summary>
        public bool CheckPIN(X509Certificate2 cert)
        {
            if (!cert.HasPrivateKey)
            {
                return false;
            }

            byte[] reto = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(reto);
            }

            return firma.VerificarFirma(firma.Firmar(reto, cert), reto, cert);
        }

        /// <summary>
        /// Signs the challenge with the DNIe authentication certificate.
        /// </summary>
        public byte[] FirmarReto(byte[] reto)
        {
            return firma.Firmar(reto, ModuloCriptografico.ObtenerCertificadoDNIe("AUTENTICACIÓN"));
        }

        public bool ComprobarRetoFirmado(byte[] retoFirmado, byte[] reto, X509Certificate2 certificado)
        {
            return firma.VerificarFirma(retoFirmado, reto, certificado);
        }

        /// <summary>
        /// Signs the challenge with the DNIe authentication certificate and checks it against that
        /// certificate.
        /// </summary>
        public bool Autenticar(byte[] reto)
        {
            X509Certificate2 certificado = ModuloCriptografico.ObtenerCertificadoDNIe("AUTENTICACIÓN");

            return ComprobarRetoFirmado(firma.Firmar(reto, certificado), reto, certificado);
        }
    }
}
