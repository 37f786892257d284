// Stand-in for the iTextSharp 5 members that telvidex.FirmaE calls. iTextSharp 5 is not served by
// any package registry here; each member hands on to iTextSharp.LGPLv2.Core (extern alias itext),
// which does the work under slightly different names.
extern alias itext;

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using Core = itext::iTextSharp.text.pdf;
using CoreSecurity = itext::iTextSharp.text.pdf.security;

namespace iTextSharp.text
{
    public class Rectangle : itext::iTextSharp.text.Rectangle
    {
        public Rectangle(float llx, float lly, float urx, float ury) : base(llx, lly, urx, ury) { }
    }
}

namespace iTextSharp.text.pdf
{
    public class PdfReader : Core.PdfReader
    {
        /// <summary>iTextSharp 5 switch to open owner-password protected files; the package has none.</summary>
        public static bool unethicalreading;

        public PdfReader(string filename) : base(filename) { }

        public new AcroFields AcroFields
        {
            get { return new AcroFields(base.AcroFields); }
        }
    }

    public class AcroFields
    {
        readonly Core.AcroFields fields;

        internal AcroFields(Core.AcroFields fields)
        {
            this.fields = fields;
        }

        public IList<string> GetSignatureNames()
        {
            return fields.GetSignatureNames();
        }

        public PdfPKCS7 VerifySignature(string name)
        {
            return new PdfPKCS7(fields.VerifySignature(name));
        }
    }

    public class PdfPKCS7
    {
        readonly Core.PdfPkcs7 pkcs7;

        internal PdfPKCS7(Core.PdfPkcs7 pkcs7)
        {
            this.pkcs7 = pkcs7;
        }

        public DateTime SignDate
        {
            get { return pkcs7.SignDate; }
        }

        public bool Verify()
        {
            return pkcs7.Verify();
        }

        public X509Certificate SigningCertificate
        {
            get { return pkcs7.SigningCertificate; }
        }

        public X509Certificate[] SignCertificateChain
        {
            get { return pkcs7.SignCertificateChain; }
        }
    }

    public class PdfStamper : IDisposable
    {
        readonly Core.PdfStamper stamper;
        readonly Stream output;

        PdfStamper(Core.PdfStamper stamper, Stream output)
        {
            this.stamper = stamper;
            this.output = output;
        }

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            return new PdfStamper(Core.PdfStamper.CreateSignature(reader, os, pdfVersion, tempFile, append), os);
        }

        public PdfSignatureAppearance SignatureAppearance
        {
            get { return new PdfSignatureAppearance(stamper.SignatureAppearance, output); }
        }

        public void Dispose()
        {
            stamper.Dispose();
        }
    }

    public class PdfSignatureAppearance
    {
        /// <summary>
        /// Only NAME_AND_DESCRIPTION is defined here. iTextSharp 5 also has DESCRIPTION, GRAPHIC
        /// and GRAPHIC_AND_DESCRIPTION.
        /// </summary>
        public enum RenderingMode
        {
            NAME_AND_DESCRIPTION = Core.PdfSignatureAppearance.SignatureRender.NameAndDescription
        }

        internal readonly Core.PdfSignatureAppearance appearance;
        internal readonly Stream output;

        internal PdfSignatureAppearance(Core.PdfSignatureAppearance appearance, Stream output)
        {
            this.appearance = appearance;
            this.output = output;
        }

        /// <summary>
        /// This property has only a setter, while iTextSharp 5 can also read the mode back.
        /// </summary>
        public RenderingMode SignatureRenderingMode
        {
            set { appearance.Render = (Core.PdfSignatureAppearance.SignatureRender)value; }
        }

        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            appearance.SetVisibleSignature(pageRect, page, fieldName);
        }
    }
}

namespace iTextSharp.text.pdf.security
{
    public interface IExternalSignature : CoreSecurity.IExternalSignature { }

    public class X509Certificate2Signature : CoreSecurity.X509Certificate2Signature, IExternalSignature
    {
        public X509Certificate2Signature(X509Certificate2 certificate, string hashAlgorithm) : base(certificate, hashAlgorithm) { }
    }

    /// <summary>
    /// Only CMS is defined here, while iTextSharp 5 also has CADES.
    /// </summary>
    public enum CryptoStandard
    {
        CMS = CoreSecurity.CryptoStandard.Cms
    }

    public class VerificationException : Exception
    {
        /// <summary>
        /// The certificate is ignored and the message is kept as given, while iTextSharp 5 puts the
        /// certificate's subject in front of the message.
        /// </summary>
        public VerificationException(X509Certificate cert, string message) : base(message) { }
    }

    public static class CertificateVerification
    {
        /// <summary>The failures found: each certificate valid at calendar, and the chain ending at one of keystore.</summary>
        public static IList<VerificationException> VerifyCertificates(ICollection<X509Certificate> certs, ICollection<X509Certificate> keystore, ICollection<Org.BouncyCastle.X509.X509Crl> crls, DateTime calendar)
        {
            object[] fails = Core.PdfPkcs7.VerifyCertificates(new List<X509Certificate>(certs).ToArray(), new List<X509Certificate>(keystore),
                crls == null ? null : new List<object>(crls).ToArray(), calendar);
            var result = new List<VerificationException>();
            // At most one failure is returned, the one the package reports, whereas iTextSharp 5
            // can return one failure for each failing certificate.
            if (fails != null)
            {
                result.Add(new VerificationException((X509Certificate)fails[0], (string)fails[1]));
            }
            return result;
        }
    }

    public static class MakeSignature
    {
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature, ICollection<X509Certificate> chain, ICollection<CoreSecurity.ICrlClient> crlList, Core.IOcspClient ocspClient, Core.ITsaClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            CoreSecurity.MakeSignature.SignDetached(sap.appearance, externalSignature, chain, crlList, ocspClient, tsaClient, estimatedSize, (CoreSecurity.CryptoStandard)sigtype);
            // iTextSharp 5 closes the signed document's output stream here; the package leaves it open.
            sap.output.Close();
        }
    }
}
