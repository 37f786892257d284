// Stand-in for the certificate picker of System.Security (X509Certificate2UI), which Mono does not
// implement: its SelectFromCollection throws NotImplementedException. Compiled only where the OS
// isn't Windows. A small dialog listing the certificates; OK returns the chosen one, Cancel none.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        /// <summary>
        /// A null collection fails here with NullReferenceException, whereas System.Security's
        /// version throws ArgumentNullException.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            var list = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = selectionFlag == X509SelectionFlag.MultiSelection,
                Dock = DockStyle.Fill
            };
            list.Columns.Add("Emès per a", 230);
            list.Columns.Add("Emès per", 170);
            list.Columns.Add("Data de caducitat", 130);
            foreach (X509Certificate2 certificate in certificates)
            {
                list.Items.Add(new ListViewItem(new[]
                {
                    certificate.GetNameInfo(X509NameType.SimpleName, false),
                    certificate.GetNameInfo(X509NameType.SimpleName, true),
                    certificate.NotAfter.ToShortDateString()
                }) { Tag = certificate });
            }

            var ok = new Button { Text = "D'acord", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel·la", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, Height = 36 };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);

            var selected = new X509Certificate2Collection();
            using (var dialog = new Form
            {
                Text = title,
                ClientSize = new Drawing.Size(560, 300),
                StartPosition = FormStartPosition.CenterScreen,
                AcceptButton = ok,
                CancelButton = cancel
            })
            {
                dialog.Controls.Add(list);
                dialog.Controls.Add(new Label { Text = message, Dock = DockStyle.Top, Height = 28 });
                dialog.Controls.Add(buttons);
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    foreach (ListViewItem item in list.SelectedItems)
                    {
                        selected.Add((X509Certificate2)item.Tag);
                    }
                }
            }
            return selected;
        }
    }
}
