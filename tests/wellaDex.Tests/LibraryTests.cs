using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using telvidex;
using Xunit;

namespace wellaDex.Tests
{
    public class SignatureTests
    {
        [Fact]
        public void DataSignatureVerifiesOnlyForItsData()
        {
            var cert = StandIn.Demo("JORDI PUIG SOLER");
            var firma = new FirmaE();
            byte[] datos = Encoding.UTF8.GetBytes("document a signar");

            byte[] signatura = firma.Firmar(datos, cert);

            Assert.True(firma.VerificarFirma(signatura, datos, cert));
            // The same signature checked against other data must fail.
            Assert.False(firma.VerificarFirma(signatura, Encoding.UTF8.GetBytes("un altre document"), cert));
            Assert.True(new Autenticacion().CheckPIN(cert));
            // A certificate rebuilt from RawData carries only the public part. HasPrivateKey is
            // then false, so CheckPIN returns false before it signs anything.
            Assert.False(new Autenticacion().CheckPIN(new X509Certificate2(cert.RawData)));
        }

        [Fact]
        public void PdfSignedWithCertificateVerifies()
        {
            // Reading StandIn.Server starts the server and sets the proxy before signing and
            // verifying.
            var server = StandIn.Server;
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string origen = Path.Combine(dir, "document.pdf"), destino = Path.Combine(dir, "document_signat.pdf");
            WriteOnePagePdf(origen);
            var sign = new DigitalSign();

            sign.FirmarPAdES(origen, destino, "Prova", "Barcelona", "contacte", 36, 36, 236, 96, StandIn.Demo("JORDI PUIG SOLER"));

            Assert.True(new FirmaE().VerificarFirmaPAdES(destino));
            // The test expects signing to have also left document_bak.pdf in the same folder, with
            // a signature that verifies.
            Assert.True(new FirmaE().VerificarFirmaPAdES(Path.Combine(dir, "document_bak.pdf")));
            // An empty source path on the overload that takes no certificate must throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => sign.FirmarPAdES("", destino, "", "", "", 36, 36, 236, 96));
        }

        [Theory]
        [InlineData("ANNA SERRA PLA")]
        [InlineData("MARTA ROCA VIDAL")]
        public void PdfSignedWithCertificateNotYetValidOrRevokedDoesNotVerify(string commonName)
        {
            var server = StandIn.Server;
            string origen = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf"), destino = origen + ".signat.pdf";
            WriteOnePagePdf(origen);

            new DigitalSign().FirmarPAdES(origen, destino, "Prova", "Barcelona", "contacte", 36, 36, 236, 96, StandIn.Demo(commonName));

            Assert.False(new FirmaE().VerificarFirmaPAdES(destino));
        }

        [Fact]
        public void PdfWithAnUntrustedEarlierSignatureDoesNotVerify()
        {
            var server = StandIn.Server;
            string origen = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf"), primera = origen + ".1.pdf", segunda = origen + ".2.pdf";
            WriteOnePagePdf(origen);
            var sign = new DigitalSign();

            sign.FirmarPAdES(origen, primera, "Prova", "Barcelona", "contacte", 36, 36, 236, 96, StandIn.Demo("LLUIS COLL RIUS"));
            Assert.False(new FirmaE().VerificarFirmaPAdES(primera));
            // Only the y values differ from the first signature's, each 100 higher.
            sign.FirmarPAdES(primera, segunda, "Prova", "Barcelona", "contacte", 36, 136, 236, 196, StandIn.Demo("JORDI PUIG SOLER"));

            // A trusted later signature must not make the file pass while an earlier signature
            // fails.
            Assert.False(new FirmaE().VerificarFirmaPAdES(segunda));
        }

        /// <summary>
        /// Writes the smallest PDF these tests need: a catalog, a page tree, and one page of 595 by
        /// 842 points, followed by a cross-reference table and a trailer. The text is ASCII, so
        /// each character offset is also a byte offset.
        /// </summary>
        static void WriteOnePagePdf(string path)
        {
            string[] objects = { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>" };
            var pdf = new StringBuilder("%PDF-1.4\n");
            // Each offset is taken before its object is appended. The header "%PDF-1.4\n" is 9
            // characters long, so object 1 starts at offset 9.
            var offsets = objects.Select((o, i) =>
            {
                int offset = pdf.Length;
                pdf.Append($"{i + 1} 0 obj\n{o}\nendobj\n");
                return offset;
            }).ToList();
            int xref = pdf.Length;
            // Entry 0 is the free-list head, so /Size is 4 for three objects. Each entry is 20
            // bytes, counting its trailing space and newline.
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        }
    }

    public class HolderDataTests
    {
        [Fact]
        public void TcatSubjectGivesHolderData()
        {
            var sign = new DigitalSign();
            // Before a certificate is set, the holder name cannot be read, and the call throws
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => sign.ObtenerNombre());

            sign.certificado = StandIn.Demo("JORDI PUIG SOLER");

            Assert.Equal("Jordi", sign.ObtenerNombre());
            Assert.Equal("Puig Soler", sign.ObtenerApellidos());
            // The expected NIF keeps its IDCES- prefix.
            Assert.Equal("IDCES-12345678Z", sign.ObtenerNIF());
            Assert.Equal("Tecnic de sistemes", sign.ObtenerCargo());
            Assert.Equal("Ajuntament de Girona", sign.ObtenerEmpresa());
        }
    }

    public class CardTests
    {
        /// <summary>
        /// These tests control whether a card is present through WELLADEX_CARD_ATR. Clearing the
        /// variable leaves no card in the reader.
        /// </summary>
        const string DnieAtr = "3B7F380000006A444E496510024C340113039000";

        [Fact]
        public void DnieCardGivesItsCertificatesThatSign()
        {
            Environment.SetEnvironmentVariable("WELLADEX_CARD_ATR", DnieAtr);
            try
            {
                Assert.True(ModuloCriptografico.ConectarTarjetaDNIe());
                var cert = ModuloCriptografico.ObtenerCertificadoDNIe("FIRMA");
                Assert.Contains("(FIRMA)", cert.Subject);
                byte[] datos = Encoding.UTF8.GetBytes("document a signar");
                // The one-argument Firmar is expected to sign with the card's FIRMA certificate,
                // because the signature is checked against that certificate.
                Assert.True(new FirmaE().VerificarFirma(new FirmaE().Firmar(datos), datos, cert));
                Assert.True(new Autenticacion().Autenticar(datos));
                Assert.Contains("IDCat", ModuloCriptografico.ObtenirCertificat_T_CARD("").Issuer);
            }
            finally
            {
                // Clears the variable even when an assertion fails, so later tests see an empty
                // reader.
                Environment.SetEnvironmentVariable("WELLADEX_CARD_ATR", null);
            }
        }

        [Fact]
        public void OtherCardIsNoDnieAndEmptyReaderNoCard()
        {
            Environment.SetEnvironmentVariable("WELLADEX_CARD_ATR", "3B6800000073C84013009000");
            try
            {
                Assert.True(ModuloCriptografico.ConectarTarjeta());
                // A card is present here, but it is not a DNIe, so the DNIe calls fail while the
                // generic connect succeeds.
                Assert.False(ModuloCriptografico.ConectarTarjetaDNIe());
                Assert.Throws<DNIeCardNotFoundException>(() => ModuloCriptografico.ObtenerCertificadoDNIe("FIRMA"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("WELLADEX_CARD_ATR", null);
            }
            // With the variable cleared, no card is found.
            Assert.False(ModuloCriptografico.ConectarTarjeta());
            Assert.Throws<DNIeCardNotFoundException>(() => ModuloCriptografico.ObtenirCertificat_T_CARD(""));
        }
    }

    public class OcspTests
    {
        [Fact]
        public void CaFileOcspAnswersGood()
        {
            var server = StandIn.Server;
            // The program's folder ends in a separator, as the code expects; the test domain's doesn't.
            var program = AppDomain.CreateDomain("program", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/" });
            try
            {
                // DoCallBack runs the static method inside the other domain. Its result comes back
                // as a string through SetData and GetData.
                program.DoCallBack(CaFileOcsp);
                Assert.Equal("Good: Validación OCSP (http://ocsp.catcert.cat/): El certificado es válido", program.GetData("result"));
            }
            finally
            {
                // Unloading the domain drops the proxy setting and any state the program code
                // created there.
                AppDomain.Unload(program);
            }
        }

        static void CaFileOcsp()
        {
            // WebRequest.DefaultWebProxy is a static of each AppDomain, so the proxy set in the
            // test domain does not apply here. The server still listens in the test domain and is
            // reached over the socket.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:18089");
            var status = ModuloCriptografico.OCSP_validation(StandIn.Demo("JORDI PUIG SOLER"), out string message);
            AppDomain.CurrentDomain.SetData("result", status + ": " + message);
        }

        [Theory]
        [InlineData("LLUIS COLL RIUS", ModuloCriptografico.CERTIFICATES_AUTHORIZATED.IDCAT)]
        [InlineData("MARTA ROCA VIDAL", ModuloCriptografico.CERTIFICATES_AUTHORIZATED.TCAT)]
        [InlineData("PUIG SOLER JORDI (FIRMA)", ModuloCriptografico.CERTIFICATES_AUTHORIZATED.DNIE)]
        [InlineData("stubs/pki/av-dnie-fnmt/ca.crt", ModuloCriptografico.CERTIFICATES_AUTHORIZATED.FNMT)]
        public void CertificateTypeIsFirstIssuerMatch(string certificate, ModuloCriptografico.CERTIFICATES_AUTHORIZATED type)
        {
            // The fourth row loads a CA certificate file from the repository instead of a demo
            // certificate from the store.
            var cert = certificate.StartsWith("stubs/") ? new X509Certificate2(StandIn.Repo(certificate)) : StandIn.Demo(certificate);

            Assert.Equal(type, ModuloCriptografico.getCertificateType(cert));
        }

        [Fact]
        public void ReadToEndReadsAllAndRestoresPosition()
        {
            // The 5000 bytes repeat the values 0 to 255. With the position at 123, the test
            // expects all 5000 bytes, not only the 4877 after 123, and the position put back to
            // 123.
            byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            var stream = new MemoryStream(data) { Position = 123 };

            Assert.Equal(data, ModuloCriptografico.ReadToEnd(stream));
            Assert.Equal(123, stream.Position);
        }
    }
}
