namespace FirmaMultiBrowser.Properties
{
    internal class Resources
    {
        // Imagen de carga (splash); se incluye un marcador en blanco.
        internal static System.Drawing.Bitmap carga2
        {
            get { return new System.Drawing.Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("FirmaMultiBrowser.Properties.carga2.png")); }
        }
    }
}
