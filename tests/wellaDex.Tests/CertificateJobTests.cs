using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace wellaDex.Tests
{
    public class CertificateJobTests
    {
        static fmStart SelectCertificate(string commonName, out System.Collections.Generic.List<string> dialogs)
        {
            var server = StandIn.Server;
            fmStart form = null;
            dialogs = Ui.Run(() =>
            {
                // The send test later expects socket id abc123, the text after the colon of this
                // argument.
                form = new fmStart(new[] { "calvitra:abc123" });
                form.Show();
                Ui.Find<Button>(form, "btnSelCertificate").PerformClick();
            }, Ui.Pick(commonName));
            return form;
        }

        [Fact]
        public void ValidTcatCertificateIsCheckedThenSent()
        {
            var form = SelectCertificate("JORDI PUIG SOLER", out var dialogs);

            Assert.Equal("Dades del certificat recuperades (12345678Z)", Ui.Find<Label>(form, "lblInfo").Text);
            Assert.Equal(System.Drawing.Color.Blue, Ui.Find<Label>(form, "lblInfo").ForeColor);
            Assert.Equal("12345678Z", form._DataCertificate.Dni);
            var send = Ui.Find<Button>(form, "btnSend");
            Assert.True(send.Visible);
            // The picker is the only dialog, so a certificate that passes raises no message box.
            Assert.Single(dialogs);

            // Sending opens one dialog, and it is simply closed.
            Ui.Run(() => send.PerformClick(), dialog => dialog.Close());
            Assert.Contains(StandIn.Server.Received, r => r[0] == "abc123" && r[1] == "12345678Z");
        }

        [Theory]
        [InlineData("ORIOL VIDAL FERRER", "55555555K")]
        [InlineData("NURIA BOSCH GRAU", "44444444A")]
        public void RepeatedSubjectOrIssuerPartsAreRead(string commonName, string nif)
        {
            var form = SelectCertificate(commonName, out var dialogs);

            Assert.Equal("Dades del certificat recuperades (" + nif + ")", Ui.Find<Label>(form, "lblInfo").Text);
            Assert.True(Ui.Find<Button>(form, "btnSend").Visible);
        }

        [Fact]
        public void RejectedSecondSelectionHidesSend()
        {
            var form = SelectCertificate("JORDI PUIG SOLER", out var dialogs);
            // A second selection that is rejected must hide btnSend again, so the state from the
            // first, accepted selection must not carry over.
            Ui.Run(() => Ui.Find<Button>(form, "btnSelCertificate").PerformClick(), Ui.Pick("LLUIS COLL RIUS"));

            Assert.False(Ui.Find<Button>(form, "btnSend").Visible);
        }

        [Theory]
        [InlineData("MARTA ROCA VIDAL", "Certificat Revocat")]
        [InlineData("PERE FONT MAS", "Certificat Desconegut.")]
        [InlineData("ANNA SERRA PLA", "Certificat Vàlid a partir de (")]
        [InlineData("LLUIS COLL RIUS", "")]
        public void RejectedCertificateShowsItsMessage(string commonName, string message)
        {
            var form = SelectCertificate(commonName, out var dialogs);

            // For the LLUIS COLL RIUS row the expected message is empty, and StartsWith("") is
            // always true. That row therefore checks only that btnSend is hidden and that the
            // label does not show the success text.
            Assert.True((Ui.Find<Label>(form, "lblInfo").Text ?? "").StartsWith(message), string.Join(";", dialogs));
            Assert.False(Ui.Find<Button>(form, "btnSend").Visible);
            Assert.NotEqual("Dades del certificat recuperades (12345678Z)", Ui.Find<Label>(form, "lblInfo").Text);
            if (message != "")
            {
                // The picker itself counts as one dialog, so a count above one means a message box
                // was also shown.
                Assert.True(dialogs.Count > 1, "the message shows in a dialog");
            }
        }
    }

    public class SendTests
    {
        [Fact]
        public async Task CallApiPostAnswersByStatus()
        {
            var server = StandIn.Server;

            // The form body carries both socket_id and shape with a dni, so the server logs it and
            // answers 200.
            var sent = await ApiTools._CallApiPost("s1", "socket_id=s1&shape={\"dni\":\"12345678Z\"}");
            Assert.True(sent.StatusCode);
            Assert.Contains(server.Received, r => r[0] == "s1" && r[1] == "12345678Z");

            // Without shape the server answers 400. The result is expected to report false and to
            // expose that status through ObjectResponse.
            var noShape = await ApiTools._CallApiPost("s2", "socket_id=s2");
            Assert.False(noShape.StatusCode);
            Assert.Equal(System.Net.HttpStatusCode.BadRequest, noShape.ObjectResponse.StatusCode);

            // With the listener stopped, the post cannot connect and must come back as an
            // exception result rather than throwing. The finally block restarts the listener
            // because every later test shares it.
            server.Stop();
            try
            {
                var down = await ApiTools._CallApiPost("s3", "socket_id=s3&shape={\"dni\":\"12345678Z\"}");
                Assert.True(down.isException);
                Assert.False(down.StatusCode);
                Assert.False(string.IsNullOrEmpty(down.ExceptionMessage));
                // The message must be more than the generic text of an AggregateException.
                Assert.DoesNotContain(new System.AggregateException().Message, down.ExceptionMessage);
            }
            finally
            {
                server.Start();
            }
        }
    }
}
