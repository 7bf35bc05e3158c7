// Stand-in for Windows' certificate picker, X509Certificate2UI.SelectFromCollection,
// which Mono does not implement (it throws NotImplementedException). Built into the
// program only where the real one is missing (see src/FirmaMultiBrowser.csproj).
using System.Drawing;
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        /// <summary>
        /// hwndParent is ignored here, and the dialog is centred on screen and kept on top;
        /// Windows' picker uses that handle as its owner window.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            var seleccion = new X509Certificate2Collection();
            using (var dialogo = new Form { Text = title, ClientSize = new Size(520, 260), StartPosition = FormStartPosition.CenterScreen, TopMost = true })
            {
                var lista = new ListBox { Location = new Point(10, 30), Size = new Size(500, 180), HorizontalScrollbar = true };
                lista.SelectionMode = selectionFlag == X509SelectionFlag.SingleSelection ? SelectionMode.One : SelectionMode.MultiExtended;
                foreach (X509Certificate2 certificado in certificates)
                    lista.Items.Add(certificado.Subject + " | " + certificado.Issuer + " | " + certificado.NotAfter.ToShortDateString());
                var aceptar = new Button { Text = "Aceptar", DialogResult = DialogResult.OK, Location = new Point(340, 222) };
                var cancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(430, 222) };
                dialogo.Controls.AddRange(new Control[] { new Label { Text = message, Location = new Point(10, 8), AutoSize = true }, lista, aceptar, cancelar });
                dialogo.AcceptButton = aceptar;
                dialogo.CancelButton = cancelar;
                if (dialogo.ShowDialog() == DialogResult.OK)
                    foreach (int indice in lista.SelectedIndices)
                        seleccion.Add(certificates[indice]);
            }
            return seleccion;
        }
    }
}
