using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using StandInServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace wellaDex.Tests
{
    /// <summary>
    /// The stand-in OCSP/API server of stubs/server on the api_uri port, reached for OCSP through
    /// the default proxy as the program reaches it through http_proxy; and the demo certificates
    /// that stubs/pki/issue-demo-certs.sh put in the store.
    /// </summary>
    static class StandIn
    {
        static Server server;

        public static Server Server
        {
            get
            {
                // The server is created once, and later reads return the same instance. A test
                // that stops it must therefore start it again.
                if (server == null)
                {
                    server = new Server(18089, Repo("stubs/pki"));
                    server.Start();
                    // With this default proxy, WebRequest calls to the CA OCSP URLs reach this
                    // server in proxy form.
                    WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:18089");
                }
                return server;
            }
        }

        /// <summary>
        /// Walks from the test output folder up to the root and returns the first ancestor path
        /// where the relative path exists as a file or folder. Starting in tests/bin/Debug, for
        /// example, it tries tests/bin/Debug/stubs/pki, then tests/bin/stubs/pki, then
        /// tests/stubs/pki, and so on. It throws DirectoryNotFoundException even when a file was
        /// sought.
        /// </summary>
        public static string Repo(string path)
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (Directory.Exists(Path.Combine(dir.FullName, path)) || File.Exists(Path.Combine(dir.FullName, path))) return Path.Combine(dir.FullName, path);
            }
            throw new DirectoryNotFoundException(path);
        }

        public static X509Certificate2 Demo(string commonName)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                // First throws InvalidOperationException when no certificate has this simple name.
                // When several match, it takes the first in store order.
                return store.Certificates.Cast<X509Certificate2>().First(c => c.GetNameInfo(X509NameType.SimpleName, false) == commonName);
            }
            finally
            {
                store.Close();
            }
        }
    }

    /// <summary>
    /// Runs window code on a UI thread of its own; each dialog it opens (the certificate picker, a
    /// MessageBox) is handed to answer, and its texts are returned.
    /// </summary>
    static class Ui
    {
        public static List<string> Run(Action body, Action<Form> answer)
        {
            var texts = new List<string>();
            Exception failure = null;
            var thread = new Thread(() =>
            {
                var seen = new HashSet<Form>();
                // A WinForms timer ticks only while its own thread pumps messages. A modal dialog
                // opened by body runs such a loop, so the ticks fire inside that dialog's loop.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    // seen.Add passes each dialog on only once. ToList takes a snapshot first,
                    // because answering can close forms and change OpenForms.
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && seen.Add(f)).ToList())
                    {
                        // Records the caption and the value of every string field of the dialog's
                        // type, so text held in fields, such as a message, is also captured.
                        texts.Add(dialog.Text + "|" + string.Join("|", dialog.GetType()
                            .GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                            .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(dialog))));
                        answer(dialog);
                    }
                };
                timer.Start();
                // An exception is caught here and rethrown on the calling thread after Join,
                // wrapped in a new exception.
                try { body(); } catch (Exception e) { failure = e; }
                timer.Dispose();
            });
            // WinForms windows and dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) throw new Exception("UI code failed", failure);
            return texts;
        }

        /// <summary>Picks the certificate with this name in the picker; closes any other dialog.</summary>
        public static Action<Form> Pick(string commonName)
        {
            return dialog =>
            {
                var list = dialog.Controls.OfType<ListView>().FirstOrDefault();
                if (list != null)
                {
                    // First throws when no row's first column equals the name. Clicking the
                    // AcceptButton then closes the picker with OK, so the selection is returned.
                    list.Items.Cast<ListViewItem>().First(i => i.Text == commonName).Selected = true;
                    ((Button)dialog.AcceptButton).PerformClick();
                }
                else
                {
                    dialog.Close();
                }
            };
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            // The search includes child controls. Single throws when no control, or more than one,
            // has the name.
            return (T)form.Controls.Find(name, true).Single();
        }
    }
}
