/*
 * Drives the signer end to end against the shared environment. Each test builds a link with a
 * server's Enlace, runs the signer with one signer's HOME and optional keystrokes, then checks the
 * last message sent for that link's context. Successful runs are checked by verifying the XML
 * signature in the returned text, failing ones by numero -1 and the reason ending the text.
 * UploadAsync is tested on its own against a local HttpListener.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FirmaMultiBrowser.Tests
{
    [Collection("Firma")]
    public class PruebasFirma
    {
        /// <summary>
        /// This is the pattern for xdotool's window-name search; the $ limits it to names ending in
        /// Certificados.
        /// </summary>
        const string Dialogo = "Certificados$";
        readonly Entorno e;

        public PruebasFirma(Entorno entorno)
        {
            e = entorno;
        }

        /// <summary>
        /// Builds a page whose first signatario has a fixed date and whose second has e.Fecha.
        /// firma is appended after the folio, so a test can place a Signature element in the page.
        /// </summary>
        string HojaDeDosFirmantes(string firma)
        {
            return "<data><timestamp>" + e.Fecha + "</timestamp><signatario><fechafirma>01-12-2026 10:00:00</fechafirma></signatario>"
                + "<signatario><fechafirma>" + e.Fecha + "</fechafirma></signatario><folio Id=\"folio2\"><texto>Hoja 2</texto></folio>" + firma + "</data>";
        }

        [Fact]
        public void Inicia_desde_el_enlace_y_avisa_al_servidor()
        {
            string enlace = e.Servidor.Enlace("1", "1", "12345678-9", "1", "1");
            string contexto = enlace.Substring(enlace.LastIndexOf("%7C") + 3);

            var recibidos = e.Ejecutar(enlace, e.FirmanteA, null, null, linea => linea == "login YOUR_USERNAME");

            // The progress message (numero 999) for this context must reach the server no later
            // than the login line that ended the wait.
            Assert.Contains("Send " + contexto + " {\"certificado\":{\"numero\":\"999\",\"text\":\"Cargando...\"}}", recibidos);
        }

        [Fact]
        public void El_primer_firmante_firma_la_hoja_de_ejemplo()
        {
            // Home selects the first certificate in the picker, and Return triggers the accept
            // button.
            JObject mensaje = e.Firmar(e.Servidor.Enlace("1", "1", "12345678-9", "1", "1"), e.FirmanteA, Dialogo, "Home Return");

            Assert.Equal("1", (string)mensaje["numero"]);
            var xml = new XmlDocument { PreserveWhitespace = true };
            xml.LoadXml((string)mensaje["text"]);
            var firma = new SignedXml(xml);
            // The expected Id follows from the link's fields: RUN 12345678-9 without its dash and
            // padded to ten digits, then correlativo 1 and firmantes 1.
            firma.LoadXml((XmlElement)xml.SelectSingleNode("//*[@Id='0123456789|1|1']"));
            Assert.True(firma.CheckSignature(Entorno.Certificado(e.FirmanteA), true));
        }

        [Fact]
        public void El_segundo_firmante_firma_junto_al_primero()
        {
            e.Hoja("2_1", HojaDeDosFirmantes(""));
            JObject primera = e.Firmar(e.Servidor.Enlace("2", "1", "12345678-9", "1", "2"), e.FirmanteA, Dialogo, "Home Return");
            Assert.Equal("1", (string)primera["numero"]);
            e.Hoja("2_2", (string)primera["text"]);

            JObject segunda = e.Firmar(e.Servidor.Enlace("2", "2", "11111111-1", "2", "2"), e.FirmanteB, Dialogo, "Home Return");

            Assert.Equal("1", (string)segunda["numero"]);
            var xml = new XmlDocument();
            xml.LoadXml((string)segunda["text"]);
            var ns = new XmlNamespaceManager(xml.NameTable);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            // Both signatures must remain, in document order. 0111111111 is RUN 11111111-1 padded
            // the same way, with correlativo 2 of 2.
            Assert.Equal(new[] { "0123456789|1|2", "0111111111|2|2" }, xml.SelectNodes("//ds:Signature/@Id", ns).Cast<XmlNode>().Select(n => n.Value));
            // Data2 must carry e.Fecha, which the page holds in the second fechafirma. The page's
            // timestamp element does not keep it, because the server rewrites that element on
            // delivery.
            Assert.Equal(e.Fecha, xml.SelectSingleNode("//ds:Object[@Id='Data2']/Datos_Firma/X509TimeStamp", ns).InnerText);
        }

        /// <summary>
        /// In the picker, two Tabs move focus from the list past Aceptar to Cancelar before Return.
        /// Cases with null keys type nothing, so they must end without the picker being answered.
        /// </summary>
        [Theory]
        [InlineData("1_1", "11111111-1", "1", "Home Return", "-El RUN del firmante es diferente al del titular del certificado")]
        [InlineData("1_1", "", "1", null, "-Falta el RUN del firmante")]
        [InlineData("3_1", "12345678-9", "1", null, "-No se puede obtener la fecha actual del servidor (xml)")]
        [InlineData("3_2", "12345678-9", "2", "Home Return", "-El contenido ya fue firmado por el mismo firmante")]
        [InlineData("1_1", "12345678-9", "1", "Tab Tab Return", "-El proceso de firma ha sido cancelado por el usuario")]
        [InlineData("1_1", "12345678-9", "1", "Home Return", "-Debe instalar el certificado raíz y/o intermedio (PartialChain)", false)]
        public void Una_comprobacion_fallida_avisa_el_motivo(string libroHoja, string run, string correlativo, string teclas, string motivo, bool raizDeConfianza = true)
        {
            // Page 3_1 has no timestamp element, so the server delivers it without the server
            // time. Page 3_2 already holds a Signature whose Id starts with RUN 12345678-9's
            // digits.
            e.Hoja("3_1", "<data><folio Id=\"folio3\">Sin timestamp</folio></data>");
            e.Hoja("3_2", HojaDeDosFirmantes("<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\" Id=\"0123456789|1|2\"><SignedInfo>"
                + "<CanonicalizationMethod /><SignatureMethod /><Reference URI=\"#folio2\" /></SignedInfo></Signature>"));
            string[] partes = libroHoja.Split('_');
            string firmantes = correlativo == "2" ? "2" : "1";

            // The last case uses the HOME whose Trust folder was deleted, which is why its
            // expected reason is PartialChain.
            JObject mensaje = e.Firmar(e.Servidor.Enlace(partes[0], partes[1], run, correlativo, firmantes), raizDeConfianza ? e.FirmanteA : e.FirmanteSinRaiz, Dialogo, teclas);

            Assert.Equal("-1", (string)mensaje["numero"]);
            Assert.StartsWith("Error: -", (string)mensaje["text"]);
            Assert.EndsWith(motivo, (string)mensaje["text"]);
        }

        [Fact]
        public void Con_otra_version_el_usuario_que_no_desinstala_cancela_la_firma()
        {
            // A second server on its own port reports version 1.2. The signer's window for it is
            // found by the name "disponible V1.2".
            Servidor.Servidor servidor = e.Iniciar("version=1.2");

            JObject mensaje = e.Firmar(servidor.Enlace("1", "1", "12345678-9", "1", "1"), e.FirmanteA, "disponible V1.2", "Tab Return");

            Assert.Equal("-1", (string)mensaje["numero"]);
            Assert.Equal("Firma cancelada, usted posee una versión antigua de la aplicación de firma.", (string)mensaje["text"]);
        }

        [Fact]
        public async Task UploadAsync_envia_el_xml_firmado_con_el_token()
        {
            var oyente = new HttpListener();
            string url = "http://127.0.0.1:" + Entorno.PuertoLibre() + "/subir/";
            oyente.Prefixes.Add(url);
            oyente.Start();
            Task<HttpListenerContext> llegada = oyente.GetContextAsync();

            Task<HttpResponseMessage> envio = Inicio.UploadAsync("<data><folio Id=\"f\">1</folio></data>", url, "token1");
            HttpListenerContext c = await llegada;
            string cuerpo = new StreamReader(c.Request.InputStream).ReadToEnd();
            c.Response.StatusCode = 202;
            c.Response.Close();
            HttpResponseMessage respuesta = await envio;
            oyente.Stop();

            Assert.Equal("Bearer token1", c.Request.Headers["Authorization"]);
            // UploadAsync must send a multipart part named xmlfirmado, with file name firma.xml,
            // that holds the XML verbatim.
            Assert.Contains("name=xmlfirmado; filename=firma.xml", cuerpo);
            Assert.Contains("<data><folio Id=\"f\">1</folio></data>", cuerpo);
            Assert.Equal(HttpStatusCode.Accepted, respuesta.StatusCode);
        }
    }
}
