/*
 * Tests fmStart's handling of its command-line argument: a single "protocol:id" value is split
 * into the protocol and socket id, gives a versioned window title and shows the certificate button
 * with no dialog. No argument, or one without a colon, must show a parameter-count error and leave
 * the form hidden.
 */
using System.Windows.Forms;
using Xunit;

namespace wellaDex.Tests
{
    public class StartTests
    {
        [Fact]
        public void LinkArgumentGivesSocketIdAndVersionedTitle()
        {
            var dialogs = Ui.Run(() =>
            {
                using (var form = new fmStart(new[] { "calvitra:abc123" }))
                {
                    Assert.Equal("calvitra", form.protocol);
                    Assert.Equal("abc123", form.socketid);
                    form.Show();
                    // DoEvents lets the queued load and show messages run before the title and
                    // button are checked.
                    Application.DoEvents();
                    Assert.Equal("Lector Certificat Accés Portasignatures CALVITRA v1.0.0", form.Text);
                    Assert.True(Ui.Find<Button>(form, "btnSelCertificate").Visible);
                }
            }, dialog => dialog.Close());
            Assert.Empty(dialogs);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("calvitra")]
        public void MissingOrMalformedArgumentShowsErrorAndExits(string argument)
        {
            // The null case becomes an empty argument array, and the other case becomes one value
            // with no socket id after a colon.
            string[] args = argument == null ? new string[0] : new[] { argument };
            fmStart form = null;
            var dialogs = Ui.Run(() =>
            {
                form = new fmStart(args);
                form.Show();
                Application.DoEvents();
            }, dialog => dialog.Close());
            Assert.Contains(dialogs, text => text.Contains("Nombre de paràmetres rebuts erroni"));
            // After the error the form must have closed itself, so it is no longer visible.
            Assert.False(form.Visible);
        }
    }
}
