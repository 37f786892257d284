/*
 * Creates RSA signatures over raw data, verifies them, and signs and checks PDF files with
 * iTextSharp and BouncyCastle. Raw signing first hashes the data with SHA-1 and then signs that
 * digest with SignData, which hashes again, so VerificarFirma repeats the same pre-hash to accept
 * it. PDF signing runs two detached CMS passes on the source file, one into a _bak copy and one
 * into the requested output, and each appends a visible signature on the last page. Verification
 * requires every signature in the PDF to pass its integrity check, a chain check against four
 * embedded certificates, and an OCSP status of Good.
 */
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using wellaDex.Properties;

namespace telvidex
{
    public class FirmaE
    {
        public FirmaE() { }

        /// <summary>
        /// Método que realiza una firma de datos con el certificado DNIe de FIRMA
        /// </summary>
        public byte[] Firmar(byte[] datos)
        {
            byte[] firma = null;
            byte[] hash = null;

            try
            {
                // Drivers are checked before the card connection, so a missing driver is reported
                // as DNIeDriversNotFoundException even when no card is present.
                if (!ModuloCriptografico.libreriasDNIeCargadas())
                {
                    // DNIe drivers not intalled
                    throw new DNIeDriversNotFoundException("Drivers no instalados");
                }
                if (!ModuloCriptografico.ConectarTarjetaDNIe())
                {
                    // DNIe not connected
                    throw new DNIeCardNotFoundException("DNIe no conectado");
                }

                // The FIRMA certificate's private key must be an RSACryptoServiceProvider, because
                // any other key type makes this cast throw InvalidCastException.
                RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)ModuloCriptografico.ObtenerCertificadoDNIe("FIRMA").PrivateKey;
                SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();

                hash = sha1.ComputeHash(datos);                
                // SignData hashes its input again with SHA-1, so the signature covers the SHA-1 of
                // the 20-byte digest rather than datos itself; VerificarFirma mirrors this.
                firma = rsa.SignData(hash, new SHA1CryptoServiceProvider()); 
            }
            catch (Exception e)
            {
                throw e;
            }

            return firma;
        }


        /// <summary>
        /// Método que realiza una firma de datos con el certificado Card
        /// </summary>
        public byte[] Firmar(byte[] datos, X509Certificate2 card)
        {
            byte[] firma = null;
            byte[] hash = null;

            try
            {
                // Uses the same double-SHA-1 scheme with the caller's certificate and skips the
                // driver and card checks.
                RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)card.PrivateKey;
                SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();

                hash = sha1.ComputeHash(datos);
                firma = rsa.SignData(hash, new SHA1CryptoServiceProvider());
            }
            catch (Exception e)
            {
                throw e;
            }

            return firma;
        }

        /// <summary>
        /// Método que verifica una firma realizada con el certificado de firma del DNIe
        /// </summary>
        /// <param name="datosFirmados">firma a verificar</param>
        /// <param name="datos">datos originales</param>
        /// <param name="certificado">certificado del DNIe con el que se ha firmado</param>
        public bool VerificarFirma(byte[] datosFirmados, byte[] datos, X509Certificate2 certificado)
        {
            bool correcto = false;
            byte[] datosHash = null;
            try
            {
                // Only the public key of certificado is needed; the cast fails for any key that is
                // not an RSACryptoServiceProvider.
                RSACryptoServiceProvider rsa = (RSACryptoServiceProvider) certificado.PublicKey.Key;
                SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
                datosHash = sha1.ComputeHash(datos);

                // VerifyData hashes datosHash again, which matches Firmar; a mismatch gives false
                // rather than an exception.
                if (rsa.VerifyData(datosHash, new SHA1CryptoServiceProvider(), datosFirmados))
                {
                    correcto = true;
                }
                else
                {
                    correcto = false;
                }

            }
            catch (Exception e)
            {
                throw e;
            }

            return correcto;
        }

        public void FirmarPAdES(string ficheroPDF, string ficheroPDFfirmado, string motivo, string localizacion, string contacto, float llx, float lly, float urx, float ury, bool hasManualProxy = false, string ipProxy = "", string user = "", string password = "")
        {
            // Fetches the DNIe FIRMA certificate, then delegates to the overload that takes an
            // explicit certificate.
            X509Certificate2 cert = ModuloCriptografico.ObtenerCertificadoDNIe("FIRMA");

            FirmarPAdES(ficheroPDF, ficheroPDFfirmado, motivo, localizacion, contacto, llx, lly, urx, ury, cert, hasManualProxy, ipProxy, user, password);
        }

        public void FirmarPAdES(string ficheroPDF, string ficheroPDFfirmado, string motivo, string localizacion, string contacto, float llx, float lly, float urx, float ury, X509Certificate2 cert, bool hasManualProxy = false, string ipProxy = "", string user = "", string password = "")
        {
            try
            {
                FileInfo pdfOrigenFile = new FileInfo(ficheroPDF);
                // Builds the side path by inserting _bak before the extension, so docs/a.pdf
                // becomes docs/a_bak.pdf.
                string ruta = ficheroPDF.Replace(pdfOrigenFile.Extension, "_bak" + pdfOrigenFile.Extension);

                // Overwrites any existing _bak file with the source; the first signing pass later
                // truncates and rewrites this file.
                File.Copy(ficheroPDF, ruta, true);

                X509CertificateParser cp = new X509CertificateParser();
                // The chain given to iText holds only the signer's certificate, parsed into
                // BouncyCastle form from its DER bytes.
                Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[]{ cp.ReadCertificate(cert.RawData) };

                IExternalSignature signatureCert;

                try
                {
                    // PDF signatures use SHA-256; if this construction fails, the _bak file is
                    // deleted and the error is wrapped.
                    signatureCert = new X509Certificate2Signature(cert, "SHA-256");
                }
                catch (Exception ex)
                {
                    try
                    {
                        File.Delete(ruta);
                    }
                    catch (Exception) { }

                    throw new Exception("Invalid certificate", ex);
                }


                PdfReader reader = new PdfReader(ficheroPDF);
                // This is a static flag, so it affects every PdfReader in the process; it lets
                // documents with owner-password restrictions be opened for changes.
                PdfReader.unethicalreading = true;

                Stream fs = new FileStream(ruta, FileMode.Create);

                // The zero character keeps the source PDF version, and true appends the signature
                // as an incremental update, so earlier signatures are kept.
                PdfStamper stamper = PdfStamper.CreateSignature(reader, fs, '\0', null, true);

                PdfSignatureAppearance appearance = stamper.SignatureAppearance;

                // Places the rectangle on the last page and names the field with a new GUID so
                // that it cannot clash with existing field names.
                appearance.SetVisibleSignature(new Rectangle(llx, lly, urx, ury), reader.NumberOfPages, Guid.NewGuid().ToString());

                appearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.NAME_AND_DESCRIPTION;

                try
                {
                    // Each signing pass waits 2.5 seconds, so a full call takes at least 5
                    // seconds.
                    Thread.Sleep(2500);

                    // The null CRL, OCSP and timestamp clients mean none of these is embedded, and
                    // size 0 lets iText estimate the space the signature needs.
                    MakeSignature.SignDetached(appearance, signatureCert, chain, null, null, null, 0, CryptoStandard.CMS);
                }
                catch (Exception ex)
                {
                    // The stream, reader and stamper are released before the _bak file is deleted;
                    // errors during this cleanup are ignored so the original failure is the one
                    // reported.
                    try
                    {
                        fs.Close();
                        reader.Dispose();
                        stamper.Dispose();
                        File.Delete(ruta);
                    }
                    catch (Exception) { }

                    throw new Exception("Invalid certificate", ex);
                }

                // The second pass reopens the unsigned source rather than the _bak output, so the
                // output carries one new signature.
                reader = new PdfReader(ficheroPDF);
                PdfReader.unethicalreading = true;

                Stream fs2 = new FileStream(ficheroPDFfirmado, FileMode.Create);

                PdfStamper stamper2 = null;

                try
                {
                    stamper2 = PdfStamper.CreateSignature(reader, fs2, '\0', null, true);

                    PdfSignatureAppearance appearance2 = stamper2.SignatureAppearance;

                    appearance2.SetVisibleSignature(new Rectangle(llx, lly, urx, ury), reader.NumberOfPages, Guid.NewGuid().ToString());

                    appearance2.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.NAME_AND_DESCRIPTION;

                    Thread.Sleep(2500);

                    MakeSignature.SignDetached(appearance2, signatureCert, chain, null, null, null, 0, CryptoStandard.CMS);
                }
                catch (Exception)
                {
                    // Releases the stream, reader and stamper, ignoring any cleanup errors, then
                    // rethrows the original exception.
                    try
                    {
                        fs2.Close();
                        reader.Dispose();
                        stamper2?.Dispose();
                    }
                    catch (Exception) { }

                    throw;
                }

                reader.Dispose();
                stamper2.Dispose();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private static byte[] SignMsg(byte[] Message, X509Certificate2 SignerCertificate, bool Detached)
        {
            //  Place message in a ContentInfo object. This is required to build a SignedCms object.
            ContentInfo ContentInfo = new ContentInfo(Message);

            //  Instantiate SignedCms object with the ContentInfo above. Default SubjectIdentifierType is IssuerAndSerialNumber.
            SignedCms SignedCms = new SignedCms(ContentInfo, Detached);

            //  Formulate a CmsSigner object for the signer.
            CmsSigner CmsSigner = new CmsSigner(SignerCertificate);
            CmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;

           

            //  Sign the CMS/PKCS #7 message.
            SignedCms.ComputeSignature(CmsSigner, false);

            //  Encode the CMS/PKCS #7 message.
            return SignedCms.Encode();

        }

        /// <summary>
        /// Método que verifica la firma de un fichero PDF
        /// </summary>
        public bool VerificarFirmaPAdES(string ficheroPDFfirmado)
        {
            // Stays false for a PDF with no signatures, because the loop body never runs.
            bool correcto = false;
            try
            {
                using PdfReader reader = new PdfReader(ficheroPDFfirmado);
                AcroFields fields = reader.AcroFields;
                // The trusted keystore for chain checks is built from four embedded certificates
                // on every call.
                var keystore = new[] { Resources.ec_sectorpublic, Resources.ec_ciutadania, Resources.AV_FNMT_DNIE, Resources.AC_DNIE_001 }
                    .Select(ca => new X509CertificateParser().ReadCertificate(ca)).ToList();
                
                var signatureNames = fields.GetSignatureNames();
                for (int k = 0; k < signatureNames.Count; ++k)
                {
                   

                    string name = signatureNames[k];

					// VerifySignature is still called for later signatures after one has failed;
					// only the checks after the && are skipped.
					PdfPKCS7 pkcs7 = fields.VerifySignature(name);
                   
                    var cal = pkcs7.SignDate;

					// The result is an AND over all signatures: k == 0 starts fresh, and each
					// later one counts only if correcto is still true. A signature needs an intact
					// digest, no failures from chain verification against keystore at its sign
					// date, and an OCSP status of Good; with three signatures where the second
					// fails, correcto becomes false and stays false.
					correcto = (k == 0 || correcto) && pkcs7.Verify()
                        && CertificateVerification.VerifyCertificates(pkcs7.SignCertificateChain, keystore, null, cal).Count == 0
                        && ModuloCriptografico.OCSP_validation(new X509Certificate2(pkcs7.SigningCertificate.GetEncoded()), out string respMsg, false, null, null, null) == ModuloCriptografico.OCSPStatus.Good;
                }
            }
            catch(Exception e)
            {
                throw e;
            }
           
            return correcto;
        }


        enum CertLevel { NOT_CERTIFIED = 0, CERTIFIED_NO_CHANGES_ALLOWED = 1, CERTIFIED_FORM_FILLING = 2, CERTIFIED_FORM_FILLING_AND_ANNOTATIONS = 3 }

      

    }
}
