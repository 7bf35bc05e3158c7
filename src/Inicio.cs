using System;
using System.IO;
using System.Windows.Forms;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.Xml.XPath;
using X509Crl = Mono.Security.X509.X509Crl;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.AspNet.SignalR.Client;
using System.Web.Script.Serialization;
using System.Globalization;
using System.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;

namespace FirmaMultiBrowser
{
    public partial class Inicio : System.Windows.Forms.Form
    {
        static SHA256 Sha256 = SHA256.Create();
        /// <summary>
        /// Bearer token returned by the authenticate call, set by FirmaXmlAsync and Error_anular
        /// and then sent in the Authorization header of the request that follows.
        /// </summary>
        private string token = "";
        /// <summary>
        /// Holds the launch argument while it is being unwrapped, then its decrypted plain text.
        /// </summary>
        static string param = "";
        /// <summary>
        /// Rebuilt from decrypted fields 10 to 13, joined again with pipes, and passed unchanged as
        /// the cookie query parameter when the XML is requested.
        /// </summary>
        static string Cookie = "";
        /// <summary>
        /// An empty certificate until Obtener_Certificado replaces it with the user's choice;
        /// Obtener_RUT, Obtener_Tipo_Certificado, Obtener_URL_CRL, Valida_Cadena_Confianza and the
        /// Subject readers all read this field.
        /// </summary>
        X509Certificate2 certificado = new X509Certificate2();
        /// <summary>
        /// The constructor that takes only a StoreLocation opens the current user's personal ("My")
        /// store; Obtener_Certificado opens and closes it around the selection dialog.
        /// </summary>
        X509Store almacen = new X509Store(StoreLocation.CurrentUser);
        private DateTime FechaActual;
        static string rut_firmante = "";
        static string tipo_firma = "";
        static string id_libro = "";
        static string idtransaccion = "";
        static string rut_mandante = "";
        static string rut_contratistas = "";
        static string hoja = "";
        static string lado = "";
        /// <summary>
        /// Routing key taken from the text after the last pipe of the launch argument; every hub
        /// message carries it as its first argument.
        /// </summary>
        static string context = "";
        /// <summary>
        /// Base address of the web API and of the SignalR host, taken from decrypted field 8.
        /// </summary>
        static string url_servidor = "";
        static string cantidadFirmas = "";
        static string folio = "";
        static string direccionalidad = "";
        static string correlativo_firmante = "";
        static string numero_firmantes = "";
        /// <summary>
        /// Starts as decrypted field 9, but Firmar_XMLAsync overwrites it with the date read from
        /// the XML before any date check uses it.
        /// </summary>
        static string fecha_servidor = "";
        string url_crl;
        byte[] archivo_crl;
        string retorno_crl;
        string cadena;
        /// <summary>
        /// Copy of the XML date that Firmar_XMLAsync writes into the X509TimeStamp element of the
        /// signature's data object.
        /// </summary>
        string fechactual;
        /// <summary>
        /// Cleared when the version check ends the run, so the signing block in FirmaXmlAsync is
        /// skipped.
        /// </summary>
        static bool continua = true;
        static string tipo_certificado = "";
        /// <summary>
        /// Culture passed to DateTime.ParseExact when Firmar_XMLAsync reads the server date.
        /// </summary>
        IFormatProvider culture = new System.Globalization.CultureInfo("es-MX");
        /// <summary>
        /// Replaced by a new connection on every mensajeSignalrAsync call.
        /// </summary>
        private HubConnection _signalRConnection;
        private IHubProxy _hubProxy;
        /// <summary>
        /// Host used by mensajeSignalrAsync; FirmaXmlAsync copies url_servidor into it right after
        /// parsing the parameters.
        /// </summary>
        static string url_servidor2 = "";
        static bool mensaje_error = false;
        static string version = "";
        /// <summary>
        /// Server-side "today", parsed in Firmar_XMLAsync; Fecha_Vigencia_Certificado compares the
        /// certificate's validity window against this value instead of the local clock.
        /// </summary>
        static DateTime fecha_hoy = new DateTime();
        static string SessionID = "0";

        /// <summary>
        /// Builds the splash form and starts the whole run. FirmaXmlAsync runs synchronously
        /// through the single-instance check and the argument parsing, then hands the rest to a
        /// thread-pool task, so the constructor returns while that task continues; the process ends
        /// through Environment.Exit, not by closing the form.
        /// </summary>
        public Inicio(string[] args)
        {
            InitializeComponent();
            // Started without await; FirmaXmlAsync catches its own exceptions and reports them
            // through the hub before exiting.
            FirmaXmlAsync(args);
        }

        /// <summary>
        /// Wired by the designer; nothing is needed on load because the constructor has already
        /// started the run.
        /// </summary>
        private void Inicio_Load(object sender, EventArgs e)
        {

        }
       

        private void pictureBox1_Click(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Sends one JSON status message to the Send method of the "hubMensaje" hub, tagged with
        /// the caller's context. A new HubConnection is built and started for each message,
        /// pointing at url_servidor2 plus the fixed hub path. If connecting or invoking throws, the
        /// process exits with code 0 straight away, so none of the caller's later steps run.
        /// </summary>
        public async Task mensajeSignalrAsync(string context, string mensaje, string url)
        {
            _signalRConnection = new HubConnection(url_servidor2 + "/webdocs/FirmaPdf/signalr");
            _hubProxy = _signalRConnection.CreateHubProxy("hubMensaje");
            try
            {
                // The connection must be started before Invoke, because the proxy can only reach
                // the server over a started connection.
                await _signalRConnection.Start();
                await _hubProxy.Invoke("Send", context, mensaje);
            }
            catch (Exception e)
            {
                Environment.Exit(0);
            }
         
        }
        /// <summary>
        /// Drives the whole session. It unwraps and decrypts the launch argument, authenticates,
        /// compares the client version with the server's, downloads the XML, calls Firmar_XMLAsync
        /// and then Validar_Firma on the result. Each outcome is sent through mensajeSignalrAsync,
        /// followed by Environment.Exit. Any exception that reaches the outer catch is reported as
        /// numero "-1" with its message.
        /// </summary>
        private async Task FirmaXmlAsync(string[] args)
        {
            try
            {
                // Reading FirstInstance creates the named mutex. Only the process that created it
                // enters this block; any later launch falls through to the "already running"
                // warning.
                if (FirstInstance)
                {
                    // Drops the scheme prefix and turns the URL-escaped backslash and pipe back
                    // into characters. For example "unitydoprocess:x%5CABC%7Cctx1" becomes
                    // "x\ABC|ctx1".
                    param = args[0].Replace("unitydoprocess:", "").Replace("%5C", "\\");
                    param = param.Replace("%7C", "|");
                    // Everything before the first backslash is discarded. In the example posback
                    // is 1, leaving "\ABC|ctx1"; removing the backslashes then gives "ABC|ctx1".
                    int posback = param.IndexOf('\\');
                    param = param.Substring(posback, param.Length - posback);
                    param = param.Replace("\\", "");
                    int posPipe = param.LastIndexOf('|');
                    // The last pipe separates the encrypted payload from the context. In the
                    // example posPipe is 3, so context is "|ctx1" and, once its leading pipe is
                    // removed, "ctx1".
                    context = param.Substring(posPipe, param.Length - posPipe);
                    context = context.Remove(0, 1);
                    // Keeps only the encrypted part, "ABC" in the example, for Decrypt.
                    param = param.Substring(0, posPipe);
                    // Decrypt returns an empty string on any failure. Splitting that yields a
                    // single element, so the field block below is skipped and every parameter
                    // stays empty.
                    param = Decrypt(param);
                    string[] originalArray = param.Split(new[] { '|' });
                    // The fields are positional: certificate type, signer RUN, folio, page, book
                    // id, signer's correlative, number of signers, signature kind, server URL,
                    // server date, and four pieces that make up the cookie. The block reads
                    // indices 0 to 13.
                    if (originalArray.Length > 4)
                    {
                        tipo_certificado = originalArray[0];
                        rut_firmante = originalArray[1];
                        folio = originalArray[2];
                        hoja = originalArray[3];
                        id_libro = originalArray[4];
                        correlativo_firmante = originalArray[5];
                        numero_firmantes = originalArray[6];
                        tipo_firma = originalArray[7];
                        url_servidor = originalArray[8];
                        fecha_servidor = originalArray[9];
                        // The split removed the cookie's own pipes, so its four pieces are joined
                        // back together here.
                        Cookie = originalArray[10] + "|" + originalArray[11] + "|" + originalArray[12] + "|" + originalArray[13];
                    }
                    

                    // Client version compared with the "version" property returned by the server.
                    version = "1.1";
                    // Must be set before the first hub message, since mensajeSignalrAsync builds
                    // its URL from url_servidor2.
                    url_servidor2 = url_servidor;
                    // The remaining work runs on a thread-pool thread. Form calls therefore go
                    // through pictureBox1.Invoke, and InvokeRequired is true inside this lambda.
                    await Task.Run(async () =>
                    {
                        // numero "999" marks a progress message; the text is shown while the
                        // server is contacted.
                        var respuesta = new
                        {
                            certificado = new
                            {
                                numero = "999",
                                text = "Cargando..."

                            }
                        };
                        string mensaje_signalr = new JavaScriptSerializer().Serialize(respuesta);

                        await mensajeSignalrAsync(context, mensaje_signalr, url_servidor);

                        // The authenticate call is a GET whose JSON response holds at least the
                        // token and version properties, plus productCode when an update is
                        // offered.
                        var httpWebRequest = (HttpWebRequest)WebRequest.Create(url_servidor+ "/webapi/api/login/authenticate?username=YOUR_USERNAME&password=YOUR_PASSWORD");
                        httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                        string resultado = "";
                        using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                        {
                            using (var stream = httpResponse.GetResponseStream())
                            {
                                using (var reader = new StreamReader(stream))
                                {
                                    resultado = reader.ReadToEnd();
                                }
                            }
                        }
                        JObject json = JObject.Parse(resultado);
                        this.token = json["token"].ToString();

                        // Plain string comparison, so any difference, such as "1.10" against
                        // "1.1", counts as a different version.
                        if (json["version"].ToString() != version)
                        {
                            // Hides the splash on the UI thread before the question is shown, so
                            // the message box is not covered by the top-most form.
                            pictureBox1.Invoke(new MethodInvoker(delegate ()
                            {
                                this.Hide();
                            }));
                            string Mensaje = "Usted posee una versión antigua V" + version + " del Firmador LOD. Desea desintalar la version actual ? ";
                            string Titulo = "! Nueva versión disponible V" + json["version"].ToString() + " !";
                            MessageBoxButtons Botones = MessageBoxButtons.YesNo;
                            DialogResult resp_limpieza = MessageBox.Show(Mensaje, Titulo, Botones);
                            if (resp_limpieza == DialogResult.Yes)
                            {
                                // numero "000" tells the page that the user chose to update.
                                respuesta = new
                                {
                                    certificado = new
                                    {
                                        numero = "000",
                                        text = "Descarge y actualize la nueva version firma LOD"
                
                                    }
                                };
                                mensaje_signalr = new JavaScriptSerializer().Serialize(respuesta);
                                await mensajeSignalrAsync(context, mensaje_signalr, url_servidor);
                                Guid codigoProducto;
                                // The "B" format wraps the GUID in braces for msiexec /x. The
                                // "runas" verb with shell execute asks Windows for elevation, and
                                // the process is started without waiting for it. If productCode is
                                // not a GUID, nothing is launched.
                                if (Guid.TryParse(json["productCode"].ToString(), out codigoProducto))
                                {
                                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                                    psi.UseShellExecute = true;
                                    string argument = "msiexec /x " + codigoProducto.ToString("B");
                                    psi.WorkingDirectory = @"C:\Windows\System32";
                                    psi.FileName = @"C:\Windows\System32\cmd.exe";
                                    psi.Verb = "runas";
                                    psi.Arguments = "/c " + argument;
                                    psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                                    System.Diagnostics.Process.Start(psi);
                                }
                                // The run ends whether or not the uninstaller was started.
                                continua = false;
                                Environment.Exit(0);
                            }
                            else
                            {
                                // Declining the update cancels the signing and reports numero "-1"
                                // to the page.
                                continua = false;
                                respuesta = new
                                {
                                    certificado = new
                                    {
                                        numero = "-1",
                                        text = "Firma cancelada, usted posee una versión antigua de la aplicación de firma."

                                    }
                                };
                                mensaje_signalr = new JavaScriptSerializer().Serialize(respuesta);
                                await mensajeSignalrAsync(context, mensaje_signalr, url_servidor);

                                Environment.Exit(0);
                            }
                        }
                        if (continua)
                        {
                            string resultadoXML = "";

                            // The book id, page and cookie are appended straight to the query
                            // string of the XML request.
                            string url_xml = url_servidor + "/webapi/api/customers/retornaxml?libro=" + id_libro + "&hoja=" + hoja + "&cookie=" + Cookie;
                            Uri urlXml = new Uri(url_xml);
                            var peticion = (HttpWebRequest)WebRequest.Create(urlXml);
                            peticion.PreAuthenticate = true;
                            peticion.Headers.Add("Authorization", "Bearer " + this.token);
                            using (var httpResponse = (HttpWebResponse)peticion.GetResponse())
                            {
                                using (var stream = httpResponse.GetResponseStream())
                                {
                                    using (var reader = new StreamReader(stream))
                                    {
                                        resultadoXML = reader.ReadToEnd();
                                    }
                                }
                            }
                            // The endpoint wraps the document in JSON; only its "Xml" property is
                            // passed on to signing.
                            JObject jsonXML = JObject.Parse(resultadoXML);
                            resultadoXML = jsonXML["Xml"].ToString();

                            // The folio is passed as the URIs argument, meaning the
                            // comma-separated references the new signature must cover.
                            string result = await Firmar_XMLAsync(resultadoXML, tipo_certificado, rut_firmante, folio, correlativo_firmante, numero_firmantes, tipo_firma);

                            // Firmar_XMLAsync returns either the signed XML or an accumulated
                            // error text, and the two are told apart below by trying to load the
                            // result as XML.
                            if (result != "-")
                            {

                                try
                                {
                                    XmlDocument document = new XmlDocument();
                                    try
                                    {
                                        // Error texts are not XML, so LoadXml throws and the catch
                                        // forwards the text to the page as numero "-1".
                                        document.LoadXml(result);
                                    }
                                    catch (Exception e)
                                    {
                                        var respuesta1 = new
                                        {
                                            certificado = new
                                            {
                                               numero = "-1",
                                            text = "Error: " + result
                                            }
                                        };
                                        string mensaje_signalr1 = new JavaScriptSerializer().Serialize(respuesta1);
                                        await mensajeSignalrAsync(context, mensaje_signalr1, url_servidor);
                                        Environment.Exit(0);
                                    }
                                    // Every Signature in the output, including earlier signers'
                                    // ones, is verified again before success is reported.
                                    string valida = Validar_Firma(document.OuterXml); 
                                    if (valida == "DOK")
                                    {
                                        // Always true on this worker thread, so a "DOK" result
                                        // sends numero "1" with the whole signed XML as the text.
                                        if (pictureBox1.InvokeRequired)
                                        {
                                            var respuesta2 = new
                                            {
                                               certificado = new
                                             {
                                                   numero = "1",
                                                    text = result
                                     }
                                            };
                                            string mensaje_signalr2 = new JavaScriptSerializer().Serialize(respuesta2);
                                            await mensajeSignalrAsync(context, mensaje_signalr2, url_servidor);
                                            Environment.Exit(0);
                                        }
                                    }
                                    // Any other result from Validar_Firma, such as "NODOK(2-1)" or
                                    // an exception message, is sent as an error.
                                    if (valida != "DOK")
                                    {
                                        var respuesta3 = new
                                        {
                                            certificado = new
                                            {
                                                numero = "-1",
                                                text = "Error: " + valida
                                            }
                                        };
                                        string mensaje_signalr3 = new JavaScriptSerializer().Serialize(respuesta3);
                                        await mensajeSignalrAsync(context, mensaje_signalr3, url_servidor);
                                        
                                        Environment.Exit(0);
                                    }
                                    
                                }
                                catch (Exception e)
                                {
                                    var respuesta4= new
                                    {
                                        certificado = new
                                        {
                                            numero = "-1",
                                            text = "Error: " + e.Message
                                        }
                                    };
                                    string mensaje_signalr4 = new JavaScriptSerializer().Serialize(respuesta4);
                                    await mensajeSignalrAsync(context, mensaje_signalr4, url_servidor);
                                    Environment.Exit(0);
                                }
                            }
                            else if (result == "-")
                            {
                                // Signs again with correlative and signer count both "1", treating
                                // this signer as the only one; the returned string is not kept,
                                // and the checks below work on result.
                                await Firmar_XMLAsync(resultadoXML, tipo_certificado, rut_firmante, folio, "1", "1", tipo_firma);
                                // Hides the splash through the control's thread before the checks
                                // continue.
                                pictureBox1.Invoke(new MethodInvoker(delegate ()
                                {
                                    this.Hide();
                                }));
                                try
                                {
                                    XmlDocument document = new XmlDocument();
                                    try
                                    {
                                        document.LoadXml(result);
                                    }
                                    catch (Exception e)
                                    {
                                        var respuesta5 = new
                                        {
                                            certificado = new
                                            {
                                                numero = "-1",
                                                text = "Error: " + result
                                            }
                                        };
                                        string mensaje_signalr5 = new JavaScriptSerializer().Serialize(respuesta5);
                                        await mensajeSignalrAsync(context, mensaje_signalr5, url_servidor);
                                        Environment.Exit(0);
                                    }
                                    string valida = Validar_Firma(document.OuterXml);
                                    if (valida == "DOK")
                                    {
                                        if (pictureBox1.InvokeRequired)
                                        {
                                            var respuesta6 = new
                                            {
                                                certificado = new
                                                {
                                                    numero = "1",
                                                    text = result
                                                }
                                            };
                                            string mensaje_signalr6 = new JavaScriptSerializer().Serialize(respuesta6);
                                            await mensajeSignalrAsync(context, mensaje_signalr6, url_servidor);
                                            Environment.Exit(0);
                                        }
                                    }
                                    if (valida != "DOK")
                                    {
                                        var respuesta7 = new
                                        {
                                            certificado = new
                                            {
                                                numero = "-1",
                                                text = "Error: " + valida

                                            }
                                        };
                                        string mensaje_signalr7 = new JavaScriptSerializer().Serialize(respuesta7);
                                        await mensajeSignalrAsync(context, mensaje_signalr7, url_servidor);
                                        Environment.Exit(0);
                                    }
                                }
                                catch (Exception e)
                                {
                                    var respuesta8 = new
                                    {
                                        certificado = new
                                        {
                                            numero = "-1",
                                            text = e.Message

                                        }
                                    };
                                    string mensaje_signalr8 = new JavaScriptSerializer().Serialize(respuesta8);
                                    await mensajeSignalrAsync(context, mensaje_signalr8, url_servidor);
                                    Environment.Exit(0);
                                }

                            }

                        }

                        // Ends the lambda; the awaited Task.Run then completes and FirmaXmlAsync
                        // returns.
                        return;

                    });
                                    
                    return;
                }

                // The splash is top-most, so this is cleared first to let the warning appear in
                // front of it.
                TopMost = false;
                MessageBox.Show("La aplicación ya se esta ejecutando", "Alerta", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

                // A second launch only shows the warning and exits, leaving the running instance
                // untouched.
                Environment.Exit(0);
            }
            catch (Exception e)
            {
                // Catches failures from parsing, the HTTP calls, JSON access and anything else not
                // handled inside, and reports the exception text as numero "-1".
                var respuesta9 = new
                {
                    certificado = new
                    {
                        numero = "-1",
                        text = "Error: " + e.Message
                    }
                };
                string mensaje_signalr9 = new JavaScriptSerializer().Serialize(respuesta9);

                await mensajeSignalrAsync(context, mensaje_signalr9, url_servidor);

                Environment.Exit(0);
            }
        }
        /// <summary>
        /// Kept in a static field so the mutex object stays referenced while the process runs.
        /// </summary>
        static System.Threading.Mutex instancia;
        /// <summary>
        /// Each read creates a Mutex named after the entry assembly's full name with initial
        /// ownership requested. The out flag is true only when this call created the mutex, meaning
        /// no other process holds one with that name.
        /// </summary>
        static bool FirstInstance
        {
            get
            {
                bool FirstInstance;
                string ExeName = System.Reflection.Assembly.GetEntryAssembly().FullName;
                instancia = new System.Threading.Mutex(true, ExeName, out FirstInstance);
                return FirstInstance;
            }
        }
        /// <summary>
        /// Verifies every signature in a signed document and returns "DOK" when all pass. Otherwise
        /// it returns "NODOK(...)" or an exception message, and callers treat anything other than
        /// "DOK" as failure.
        /// </summary>
        public string Validar_Firma(string xml_firmado)
        {
            XmlDocument xml = new XmlDocument();
            // Whitespace is part of the content that gets canonicalized and digested, so dropping
            // it on load would change the digests and make verification fail.
            xml.PreserveWhitespace = true;
            string retorno;
            int cantidadCertificado = 0;
            int cantidadSignatures = 0;
            try
            {
                xml.LoadXml(xml_firmado);
                SignedXml signedXml = new SignedXml(xml);

                // Counted by element name wherever the element appears, so both counts include
                // every signer's elements.
                cantidadCertificado = xml.GetElementsByTagName("X509Certificate").Count;
                cantidadSignatures = xml.GetElementsByTagName("Signature").Count;

                // Each signature must have exactly one embedded certificate for the index pairing
                // below to line up. A document with no Signature elements passes here as 0 = 0 and
                // then returns "DOK".
                if (cantidadCertificado == cantidadSignatures)
                {

                    XmlNodeList nodeList = xml.GetElementsByTagName("Signature");

                    int n_nodos_firma = nodeList.Count;
                    int nodos_correctos = 0;

                    for (int i = 0; i <= n_nodos_firma - 1; i++)
                    {

                        // The i-th certificate in document order is paired with the i-th Signature
                        // and decoded from its Base64 text.
                        X509Certificate2 x509cert_n = new X509Certificate2(Convert.FromBase64String(xml.GetElementsByTagName("X509Certificate").Item(i).InnerText));
                        // The same SignedXml is reused; LoadXml replaces the signature it checks
                        // with the current node.
                        signedXml.LoadXml((XmlElement)nodeList[i]);
                        // With verifySignatureOnly set to true, only the signature value is
                        // checked against the certificate's public key, without building a chain
                        // or checking validity dates.
                        if (signedXml.CheckSignature(x509cert_n, true) == true)
                        {
                            nodos_correctos = nodos_correctos + 1;
                        }
                    }

                    if (n_nodos_firma == nodos_correctos)
                    {
                        retorno = "DOK";
                    }
                    else
                    {
                        // Reports the total and the number that passed; for example, two
                        // signatures with one valid give "NODOK(2-1)".
                        retorno = "NODOK(" + n_nodos_firma.ToString() + "-" + nodos_correctos.ToString() + ")";
                    }

                }
                else
                {
                    retorno = "NODOK(cantidad de firmas y certificados incorrecta)";
                }

                return retorno;
            }
            catch (Exception e)
            {
                // Malformed XML, bad Base64 or a failed signature load end here, and the exception
                // text is returned in place of "DOK".
                return e.Message;
            }
        }
        /// <summary>
        /// Reads two RUN values from the selected certificate: element 0 from the Subject
        /// Alternative Name extension and element 1 from the Issuer Alternative Name extension.
        /// Each is padded to 10 characters by Formatear_RUT.
        /// </summary>
        string[] Obtener_RUT()
        {
            string[] RUTs = new string[2];
            string extValor = null;
            string RUT_Mandante = null;
            string RUT_Contratista = null;
            RUT_Mandante = "";
            RUT_Contratista = "";

            foreach (X509Extension ext in certificado.Extensions)
            {
                extValor = ext.Oid.Value;

                switch (extValor)
                {
                    // X.509 Subject Alternative Name extension; this is the value Firmar_XMLAsync
                    // compares with the signer's RUN.
                    case "2.5.29.17":


                        RUT_Mandante = RUTs_Certificado(ext);
                        break;
                    // X.509 Issuer Alternative Name extension.
                    case "2.5.29.18":
                        RUT_Contratista = RUTs_Certificado(ext);
                        break;
                }
            }
            // An extension that is missing leaves an empty string, which Formatear_RUT turns into
            // "0000000000".
            RUTs[0] = Formatear_RUT(RUT_Mandante);
            RUTs[1] = Formatear_RUT(RUT_Contratista);
            return RUTs;
        }
        /// <summary>
        /// Reverses the encryption of the launch payload. The key is hashed with MD5 into 16 bytes,
        /// and that two-key Triple DES key decrypts the Base64 input in ECB mode with PKCS7
        /// padding. The plain text is returned as UTF-8, or an empty string when anything fails.
        /// </summary>
        public static string Decrypt(string cadena)
        {
            try
            {
                string key = "YOUR_DECRYPTION_KEY";
                //Array to hold the byte result
                byte[] result;

                // A '*' in the payload stands for the Base64 '+', so it is restored before
                // decoding.
                byte[] input = System.Convert.FromBase64String(cadena.Replace("*", "+"));

                //Using MD5 algoritmn to create a hash of the desired key
                MD5CryptoServiceProvider hashMD5 = new MD5CryptoServiceProvider();
                // MD5 always yields 16 bytes, a key length Triple DES accepts as its two-key form.
                result = hashMD5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
                hashMD5.Clear();

                //Defining the encryption algorithm and paramaters
                TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
                tdes.Key = result;
                tdes.Mode = CipherMode.ECB; //Set the algorithm mode to ECB
                tdes.Padding = PaddingMode.PKCS7; //Set the Padding mode

                //Decrypts value in byte form
                byte[] outputResult = tdes.CreateDecryptor().TransformFinalBlock(input, 0, input.Length);
                tdes.Clear();

                //Returns decrypted values as a string
                return System.Text.Encoding.UTF8.GetString(outputResult);

            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                // Callers receive an empty string, not an exception, for bad Base64, a wrong key
                // or bad padding.
                return "";
            }
        }
        /// <summary>
        /// Classifies the selected certificate from its Certificate Policies extension. It returns
        /// "FDA" when the normalized policy text contains "FIRMAELECTRONICAAVANZADA", "RDG" for any
        /// other policy text, and "DESCONOCIDO" when the extension is absent or its text is empty.
        /// </summary>
        private string Obtener_Tipo_Certificado()
        {
            string value = null;
            string value_aux = null;

            string texto = "";

            foreach (X509Extension ext in certificado.Extensions)
            {
                value_aux = ext.Oid.Value;
                texto = ext.Format(false);

                // X.509 Certificate Policies extension; if it occurred more than once, the last
                // one would decide.
                if (value_aux == "2.5.29.32")
                {
                    value = Formatea(texto);
                }
            }

            if (string.IsNullOrEmpty(value))
            {
                value_aux = "DESCONOCIDO";
            }
            else
            {
                if (value.Contains("FIRMAELECTRONICAAVANZADA"))
                {
                    value_aux = "FDA";
                }
                else
                {
                    value_aux = "RDG";
                }
            }
            return value_aux;
        }

        /// <summary>
        /// Makes the policy text comparable by lowering case, removing accents from the five
        /// vowels, removing spaces and raising case again. "Firma Electrónica Avanzada" becomes
        /// "FIRMAELECTRONICAAVANZADA".
        /// </summary>
        private string Formatea(string valor)
        {
            return valor.ToLower().Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u").Replace(" ", "").ToUpper();
        }
    
        /// <summary>
        /// Authenticates against a local API, calls its anular endpoint with the given cookie,
        /// book, page, side and transaction, reads the response and ends the process. Any HTTP or
        /// JSON failure throws to the caller before the exit.
        /// </summary>
        public void Error_anular(string cookie, string idlibro, string hoja, string lado, string idtransaccion)
        {

            var httpWebRequest = (HttpWebRequest)WebRequest.Create("http://localhost:49220/api/login/authenticate?username=YOUR_USERNAME&password=YOUR_PASSWORD");
            httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            string resultado = "";
            using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            {
                using (var stream = httpResponse.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        resultado = reader.ReadToEnd();
                    }
                }
            }
            JObject json = JObject.Parse(resultado);
            // The token from this call authorizes the anular request that follows.
            this.token = json["token"].ToString();

            Uri uri = new Uri("http://localhost:49220/api/customers/anular?cookie=" + cookie + "&idlibro=" + idlibro + "&hoja=" + hoja + "&lado=" + lado + "&idtransaccion=" + idtransaccion);
            var peticion = (HttpWebRequest)System.Net.WebRequest.Create(uri);
            peticion.PreAuthenticate = true;

            peticion.Headers.Add("Authorization", "Bearer " + this.token);
            using (var httpResponse = (HttpWebResponse)peticion.GetResponse())
            {
                using (var stream = httpResponse.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        resultado = reader.ReadToEnd();
                    }
                }
            }

            // The process ends after the call whatever the response text was.
            Environment.Exit(0);
        }
        /// <summary>
        /// Removes hyphens and left-pads with zeros to 10 characters, so "12345678-9" becomes
        /// "123456789" and then "0123456789". Input already 10 or more characters long is returned
        /// without padding, and dots are not removed.
        /// </summary>
        private string Formatear_RUT(string RUT)
        {
            string RUT2 = "";
            int ng = 0;

            RUT = RUT.Replace("-", "");
            RUT2 = "";
            ng = RUT.Length;
            // The loop runs 10 − length times, once for a 9-character RUN and not at all for
            // length 10 or more.
            for (int i = 1; i <= 10 - ng; i++)
                RUT2 = "0" + RUT2;
            RUT2 = RUT2 + RUT;
            return RUT2;
        }

        /// <summary>
        /// Extracts a RUN from an alternative-name extension's formatted text. The value after the
        /// first '=' holds hex digit pairs that are turned into characters, and the result is
        /// upper-cased.
        /// </summary>
        private string RUTs_Certificado(X509Extension extension)
        {
            string RUT = null;
            char caracter;
            string Caracter_2 = null;
            int tamaño = 0;
            int val = 0;
            // Spaces are removed first so the '=' split and the fixed offsets below fall on the
            // hex digits.
            string Texto = extension.Format(false).Replace(" ", "");

            // Takes the text after the first '=' and skips its first four characters, which come
            // before the RUN digits.
            Texto = Texto.Split(new[] { '=' })[1].Substring(4);

            //This is the RUT part
            RUT = "";
            // When more names follow after a comma, only the first one's length decides the
            // padding below.
            if (Texto.Contains(","))
            {
                tamaño = (Texto.Split(new[] { ',' })[0]).Length;
            }
            else
            {
                tamaño = Texto.Length;
            }
            // An 18-digit value gets one more hex pair, "30", in front, so it reaches the 20
            // digits the rest expects.
            if (tamaño == 18)
            {
                Texto = "30" + Texto;
            }
            // Keeps exactly 20 hex digits, which is 10 characters and the RUN length Formatear_RUT
            // checks against.
            Texto = Texto.Remove(20, Texto.Length - 20);
            // Integer division gives 10 for 20 digits, so the loop runs val = 0 to 9 and consumes
            // one pair per pass.
            decimal con = Texto.Length / 2;
            for (val = 0; val <= Math.Round(con - 1); val++)
            {
                Caracter_2 = Left(Texto, 2);
                Texto = Right(Texto, Texto.Length - 2);
                // Each pair is parsed as hex and cast to a character; "41", for example, is 65 and
                // becomes 'A'.
                caracter = Convert.ToChar(Convertir_Hex_a_Dec(Caracter_2));
                RUT = RUT + caracter;
            }

            // Upper-casing makes a lowercase check letter match the upper-case form used in
            // comparisons.
            return RUT.ToUpper();
        }

        /// <summary>
        /// Returns the first largo characters; Substring throws if largo exceeds the length.
        /// </summary>
        public static string Left(string param, int largo)
        {
            //we start at 0 since we want to get the characters starting from the
            //left and with the specified lenght and assign it to a variable
            string result = param.Substring(0, largo);
            //return the result of the operation
            return result;
        }
        /// <summary>
        /// Returns the last largo characters by starting at Length − largo; Right("ABCDEF", 4)
        /// starts at 2 and gives "CDEF".
        /// </summary>
        public static string Right(string param, int largo)
        {
            //start at the index based on the lenght of the sting minus
            //the specified lenght and assign it a variable
            int intindex = param.Length - largo;
            string result = param.Substring(intindex, largo);
            //return the result of the operation
            return result;
        }

        /// <summary>
        /// Parses a hex string into a number, for example "2D" into 45; non-hex input throws
        /// FormatException.
        /// </summary>
        private long Convertir_Hex_a_Dec(string valor)
        {
            return long.Parse(valor, System.Globalization.NumberStyles.HexNumber);
        }



        /// <summary>
        /// True only when the whole string is made of matches of the address pattern. A match is
        /// required first, then removing every match must leave nothing, so text around an address
        /// fails. Null and other exceptions give false.
        /// </summary>
        private bool EsMail(string email)
        {
            try
            {
                string patternMail = "\\w+([-+.']\\w+)*@\\w+([-.]\\w+)*\\.\\w+([-.]\\w+)*";
                if (Regex.IsMatch(email, patternMail))
                {
                    // Removing the matches leaves text only when something outside an address is
                    // present.
                    if (Regex.Replace(email, patternMail, string.Empty).Length == 0)
                    {
                        return true;
                    }
                    return false;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when int.Parse accepts the value, which includes signs and surrounding whitespace
        /// such as " -3 ". Empty, null, non-numeric and out-of-range input all return false.
        /// </summary>
        private bool Es_Numerico(string valor)
        {
            try
            {
                int numero = int.Parse(valor);
                return true;
            }
            catch
            {
                return false;
            }
        }
            /// <summary>
            /// Shows the Windows certificate picker over the user's store and keeps the single
            /// certificate chosen. If the user cancels, the returned collection is empty and
            /// indexing it throws; Firmar_XMLAsync's catch turns that into the cancellation
            /// message.
            /// </summary>
            public void Obtener_Certificado()
        {
            try
            {
                // Reading Handle gives the picker an owner window.
                IntPtr h = this.Handle;
                almacen.Open(OpenFlags.ReadOnly);
                certificado = X509Certificate2UI.SelectFromCollection(almacen.Certificates, "Almacén de Certificados", "Seleccione el certificado que utilizará", X509SelectionFlag.SingleSelection, h)[0];
            }
            finally
            {
                // The store is closed even when the dialog or the indexing throws.
                almacen.Close();
            }
        }

        /// <summary>
        /// Returns the value of the first attribute in the certificate's Subject, up to the next
        /// comma, whatever attribute that is; an empty string on any failure.
        /// </summary>
        private string Obtener_Email()
        {
            string email = null;
            try
            {
                email = certificado.Subject.Split(new[] { '=' })[1].Split(new[] { ',' })[0];
            }
            catch
            {
                email = "";
            }
            return email;
        }

        /// <summary>
        /// Reads the SERIALNUMBER attribute of the Subject and keeps its second space-separated
        /// word, then accepts it only if Validar_CUIL passes. For "SERIALNUMBER=CUIL 20123456786,
        /// ..." the result is "20123456786". A missing attribute, a missing second word or a failed
        /// check all give an empty string.
        /// </summary>
        private string Obtener_CUIL()
        {
            string cuil = null;
            try
            {
                cuil = certificado.Subject.Split(new[] { "SERIALNUMBER=" }, StringSplitOptions.None)[1].Split(new[] { ',' })[0];
                cuil = cuil.Split(' ')[1];
                if (!Validar_CUIL(cuil))
                {
                    cuil = "";
                }
            }
            catch
            {
                cuil = "";
            }
            return cuil;
        }

        /// <summary>
        /// Returns the text after the first "C=" in the Subject up to the next comma, or an empty
        /// string when it is absent.
        /// </summary>
        private string Obtener_Pais()
        {
            string pais = null;
            try
            {
                pais = certificado.Subject.Split(new[] { "C=" }, StringSplitOptions.None)[1].Split(new[] { ',' })[0];
            }
            catch
            {
                pais = "";
            }
            return pais;
        }

        /// <summary>
        /// Checks a mod-11 check digit. The first ten digits are weighted 5,4,3,2,7,6,5,4,3,2 and
        /// the last character is the check digit. For "20123456786" the weighted sum is 148, 148
        /// mod 11 is 5, 11 − 5 = 6, and the last digit is 6, so it passes.
        /// </summary>
        public bool Validar_CUIL(string cuil)
        {
            try
            {
                // Confirms everything before the check digit is numeric; the prefix must also fit
                // in an int, so a value above 2147483647 throws and returns false.
                int.Parse(cuil.Substring(0, cuil.Length - 1));
                int ultimo = int.Parse(cuil.Substring(cuil.Length - 1, 1));
                int[] codigo = new int[] { 5, 4, 3, 2, 7, 6, 5, 4, 3, 2 };
                char[] split = cuil.ToCharArray();
                int total = 0;
                for (int i = 0; i <= codigo.Length - 1; i++)
                {
                    total = total + (int.Parse(split[i].ToString()) * codigo[i]);
                }
                int division = total % 11;
                int codigo_verificador = 0;
                // Remainder 0 gives check digit 0, remainder 1 gives 9, and any other remainder r
                // gives 11 − r.
                switch (division)
                {
                    case 0:
                        {
                            codigo_verificador = 0;
                            break;
                        }

                    case 1:
                        {
                            codigo_verificador = 9;
                            break;
                        }

                    default:
                        {
                            codigo_verificador = 11 - division;
                            break;
                        }
                }
                if (codigo_verificador == ultimo)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                // Fewer than ten digits, non-digit characters or an empty string all end here as
                // false.
                return false;
            }
        }

        /// <summary>
        /// Compares the certificate's validity window, inclusive at both ends, with the server date
        /// in fecha_hoy. It returns "OK" or a message that starts with '-', which Firmar_XMLAsync
        /// appends to its result. The date strings are parsed with the current culture.
        /// </summary>
        private string Fecha_Vigencia_Certificado()
        {
            try
            {
                DateTime Fecha_Inicio = default(DateTime);
                DateTime Fecha_Fin = default(DateTime);
                Fecha_Inicio = Convert.ToDateTime(certificado.GetEffectiveDateString());
                Fecha_Fin = Convert.ToDateTime(certificado.GetExpirationDateString());

                if (Fecha_Inicio <= fecha_hoy)
                {
                    if (Fecha_Fin >= fecha_hoy)
                    {
                        return "OK";
                    }

                    return "-El certificado ha expirado";
                }

                return "-El certificado aún no esta vigente";
            }
            catch (Exception ex)
            {
                return "-No se puede obtener la fecha actual del servidor (" + ex.Message + ")";
            }
        }
         
        /// <summary>
        /// Signs the XML text for one signer and returns the signed document as a string, or an
        /// accumulated error text. Parameter checks only collect errors, and signing starts only
        /// when none were found. After certificate selection, every failed check returns at once,
        /// except CRL problems other than revocation, which are appended and then ignored. The new
        /// Signature gets the Id "RUN|correlative|total", which Valida_URI and
        /// Verifica_Xml_Signatures read back on later runs.
        /// </summary>
        public async Task<string> Firmar_XMLAsync(string documento, string tipo_certificado, string RUN_firmante, string URIs, string correlativo_firmante, string numero_firmantes, string tipo_firma)
        {
            XmlDocument doc_xml = new XmlDocument();
            int error = 0;
            string mensaje = "";
            try
            {
                try
                {
                    doc_xml.LoadXml(documento);
                }
                catch (Exception ex)
                {
                    error = error + 1;
                    mensaje = mensaje + "-El documento XML esta mal formado (" + ex.Message + ")";
                    // A document that cannot be loaded stops everything, since the date and
                    // signature steps all need it.
                    return mensaje;
                }

                if (correlativo_firmante == "2")
                {
                    // The second signer reads the date from the second fechafirma node; if there
                    // are fewer than two, Item returns null and the outer catch reports the
                    // exception.
                    fecha_servidor = doc_xml.SelectNodes("/data/signatario/fechafirma").Item(1).InnerXml;
                    fechactual = fecha_servidor;
                }
                else if (doc_xml.SelectSingleNode("/data/timestamp") != null)
                {
                    fecha_servidor = doc_xml.SelectSingleNode("/data/timestamp").InnerText;
                    fechactual = fecha_servidor;
                }
                else
                {
                    error = error + 1;
                    mensaje = mensaje + "-No se puede obtener la fecha actual del servidor (xml)";
                    return mensaje;
                }
                try
                {
                    // Day-first formats are tried before month-first ones, so a date valid both
                    // ways is read day-first; the first format that parses sets fecha_hoy.
                    fecha_hoy = DateTime.ParseExact(fecha_servidor, "dd-MM-yyyy HH:mm:ss", culture);
                }
                catch
                {
                    try
                    {
                        fecha_hoy = DateTime.ParseExact(fecha_servidor, "dd/MM/yyyy HH:mm:ss", culture);
                    }
                    catch
                    {
                        try
                        {
                            fecha_hoy = DateTime.ParseExact(fecha_servidor, "MM-dd-yyyy HH:mm:ss", culture);
                        }
                        catch
                        {
                            try
                            {
                                fecha_hoy = DateTime.ParseExact(fecha_servidor, "MM/dd/yyyy HH:mm:ss", culture);
                            }
                            catch (Exception ex)
                            {
                                // Unlike the load failure, this only records the error; signing is
                                // still prevented because error is now above zero.
                                error = error + 1;
                                mensaje = mensaje + "-No se puede obtener la fecha actual del servidor (e2-" + ex.Message + "--" + fecha_servidor + "--"+ fechactual+")";
                            }
                        }
                    }
                }

                if (string.IsNullOrEmpty(documento))
                {
                    error = error + 1;
                    mensaje = mensaje + "-Falta el documento XML";
                }

                if (string.IsNullOrEmpty(tipo_certificado))
                {
                    error = error + 1;
                    mensaje = mensaje + "-Debe indicar si el tipo de certificado con el cual firmará es FDA o RDG";
                }
                else if (tipo_certificado.ToUpper().CompareTo("FDA") != 0 & tipo_certificado.ToUpper().CompareTo("RDG") != 0)
                {
                    error = error + 1;
                    mensaje = mensaje + "-Tipo de certificado debe ser FDA o RDG";
                }

                if (string.IsNullOrEmpty(RUN_firmante))
                {
                    error = error + 1;
                    mensaje = mensaje + "-Falta el RUN del firmante";
                }
                else
                {
                    // Normalized to the same 10-character form that Obtener_RUT produces, so the
                    // later equality check compares like with like.
                    RUN_firmante = Formatear_RUT(RUN_firmante);
                    if (RUN_firmante.Length != 10)
                    {
                        error = error + 1;
                        mensaje = mensaje + "-RUN del signatario debe tener formato largo 10 sin puntos ni guiones anteponiendo 0 si es necesario";
                    }
                }

                // Es_Numerico accepts negatives, so a separate check rejects values below 1.
                if (!Es_Numerico(correlativo_firmante))
                {
                    error = error + 1;
                    mensaje = mensaje + "-Correlativo de firmante es incorrecto, debe ser un entero positivo";
                }
                else if (int.Parse(correlativo_firmante) < 1)
                {
                    error = error + 1;
                    mensaje = mensaje + "-Correlativo de firmante es incorrecto, debe ser mayor a 0";
                }

                if (!Es_Numerico(numero_firmantes))
                {
                    error = error + 1;
                    mensaje = mensaje + "-N° de firmantes es incorrecto, debe ser un entero positivo";
                }
                else if (int.Parse(numero_firmantes) < 1)
                {
                    error = error + 1;
                    mensaje = mensaje + "-N° de firmantes es incorrecto, debe ser mayor a 0";
                }

                // An empty value or a lone "#" names no element to sign.
                if (string.IsNullOrEmpty(URIs) | URIs == "#")
                {
                    error = error + 1;
                    mensaje = mensaje + "-Falta la referencia a firmar (URIs)";
                }



                if (error == 0)
                {
                    string String_Serial = "";
                    string RUN_Firma = "";
                    string tipo_certificado_aux = "";
                    string Correo = "";
                    DateTime Fecha_fin = default(DateTime);
                    SignedXml OSignedXML;
                    string xtimestamp;
                    XmlDocument nuevoDoc;
                    XmlNode nodo0;
                    XmlNode nodo1;

                    try
                    {
                        // Always true on the worker thread, so the splash is hidden before the
                        // picker opens.
                        if (pictureBox1.InvokeRequired)
                        {
                            pictureBox1.Invoke(new MethodInvoker(delegate ()
                            {
                                this.Hide();
                            }));
                        }

                        var respuesta = new
                        {
                            certificado = new
                            {
                                numero = "999",
                                text = "Seleccione una Certificado"
                                
                            }
                        };
                        string mensaje_signalr = new JavaScriptSerializer().Serialize(respuesta);

                        await mensajeSignalrAsync(context, mensaje_signalr, url_servidor);

                        // Opens the picker; a cancelled or empty selection throws into the catch
                        // below.
                        Obtener_Certificado();

                        respuesta = new
                        {
                            certificado = new
                            {
                                numero = "999",
                                text = "Firmando..."

                            }
                        };
                        mensaje_signalr = new JavaScriptSerializer().Serialize(respuesta);
                        await mensajeSignalrAsync(context, mensaje_signalr, url_servidor);
                    }
                    catch
                    {

                        // Brings the splash back and reports cancellation, returning a text the
                        // caller sends back as an error.
                        if (pictureBox1.InvokeRequired)
                        {
                            pictureBox1.Invoke(new MethodInvoker(delegate ()
                            {
                                this.Show();
                            }));
                        }

                        var respuesta = new
                        {
                            certificado = new
                            {
                                numero = "999",
                                text = "Cancelando Firma..."

                            }
                        };
                        string mensaje_signalr = new JavaScriptSerializer().Serialize(respuesta);

                        await mensajeSignalrAsync(context, mensaje_signalr, url_servidor);
                        mensaje = mensaje + "-El proceso de firma ha sido cancelado por el usuario";
                        return mensaje;
                    }


                    try
                    {
                        // Any failure while reading the certificate's fields is returned as an
                        // unreadable-certificate message.
                        String_Serial = certificado.SerialNumber;
                        string[] RUTs = Obtener_RUT();
                        tipo_certificado_aux = Obtener_Tipo_Certificado();
                        Correo = Obtener_Email();
                        RUN_Firma = RUTs[0];
                    }
                    catch (Exception ex)
                    {
                        mensaje = mensaje + "-No se puede leer el certificado (" + ex.Message + ")";
                        return mensaje;
                    }

                    // An exact comparison of the requested type with the one derived from the
                    // policy text; "DESCONOCIDO" never matches.
                    if (tipo_certificado != tipo_certificado_aux)
                    {
                        mensaje = mensaje + "-El tipo de certificado no corresponde, debe ser " + tipo_certificado + "(el tipo actual es " + tipo_certificado_aux + ")";
                        return mensaje;
                    }

                    // The holder's RUN from the Subject Alternative Name must equal the padded
                    // signer RUN from the parameters.
                    if (RUN_firmante != RUN_Firma)
                    {
                        mensaje = mensaje + "-El RUN del firmante es diferente al del titular del certificado";
                        return mensaje;
                    }

                    //Validar fecha certificado 
                    DateTime Fecha_Proceso = Convert.ToDateTime(fecha_servidor.Replace(".", "-"));
                    // The process date is the server date with dots replaced by hyphens, parsed
                    // with the current culture. The certificate must have started on or before it
                    // and must expire after it.
                    DateTime Fecha_Inicio = Convert.ToDateTime(certificado.GetEffectiveDateString());
                    Fecha_fin = Convert.ToDateTime(certificado.GetExpirationDateString());
                    if (Fecha_Inicio <= Fecha_Proceso)
                    {
                        if (Fecha_fin <= Fecha_Proceso)
                        {
                            mensaje = mensaje + "El certificado se encuentra expirado";
                            return mensaje;
                        }
                    }
                    else
                    {
                        mensaje = mensaje + "El certificado aún no esta vigente";
                        return mensaje;
                    }

                    string fecha_vigencia;

                    try
                    {
                        // A second window check against fecha_hoy, the value parsed with the
                        // explicit formats.
                        fecha_vigencia = Fecha_Vigencia_Certificado();
                        if (fecha_vigencia != "OK")
                        {
                            mensaje = mensaje + fecha_vigencia;
                            return mensaje;
                        }

                        // Only an actual revocation stops signing here; download or parse errors
                        // are appended to the message and signing goes on.
                        retorno_crl = Validar_Certificado_CRL(String_Serial);
                        if (retorno_crl != "OK")
                        {
                            mensaje = mensaje + retorno_crl;
                            if (retorno_crl == "-El certificado esta revocado")
                                return mensaje;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The message keeps this text, but signing still continues.
                        mensaje = mensaje + "-Error al validar el certificado contra CRL (" + ex.Message.Replace("'", "") + ")";
                    }
                    OSignedXML = new SignedXml(doc_xml);

                    try
                    {
                        // Reading PrivateKey fails when the key's device or provider is not
                        // available, which is reported as the token being disconnected.
                        OSignedXML.SigningKey = certificado.PrivateKey;
                    }
                    catch (Exception ex)
                    {
                        mensaje = mensaje + "-El Token no esta conectado al puerto USB (" + ex.Message.Replace("\r\n", "") + ")";
                        return mensaje;
                    }

                    try
                    {
                        // Any status other than "OK" from the chain build stops signing.
                        cadena = Valida_Cadena_Confianza();
                        if (cadena != "OK")
                        {
                            mensaje = mensaje + "-Debe instalar el certificado raíz y/o intermedio (" + cadena + ")";
                            return mensaje;
                        }

                    }
                    catch (Exception ex)
                    {
                        mensaje = mensaje + ex.Message;
                        return mensaje;
                    }

                    // Rejects a correlative or signer count that does not match the Signature
                    // elements already in the document.
                    if (!Verifica_Xml_Signatures(doc_xml, correlativo_firmante, numero_firmantes))
                    {
                        mensaje = mensaje + "-Los parametros de entrada no coinciden con los del XML (Signatures)";
                        return mensaje;

                    }

                    // True means a Signature already covers all the requested references, so the
                    // same content is not signed twice.
                    if (Valida_URI(doc_xml, URIs, RUN_firmante, tipo_firma))
                    {
                        mensaje = mensaje + "-El contenido ya fue firmado por el mismo firmante";
                        return mensaje;
                    }

                    //' Crear timestamp
                    xtimestamp = fechactual;
                    //'Creo el nodo XML a firmar
                    nuevoDoc = new XmlDocument();
                    // Builds a separate Datos_Firma element whose X509TimeStamp holds the server
                    // date; it is embedded as the signature's Object.
                    nodo0 = nuevoDoc.CreateNode(XmlNodeType.Element, "", "Datos_Firma", "");
                    nuevoDoc.AppendChild(nodo0);
                    nodo1 = nuevoDoc.CreateNode(XmlNodeType.Element, "", "X509TimeStamp", "");

                    nodo1.InnerText = xtimestamp;
                    nuevoDoc.SelectSingleNode("Datos_Firma").AppendChild(nodo1);

                    //'Agrega información al objeto DataObject
                    System.Security.Cryptography.Xml.DataObject DataObj = new System.Security.Cryptography.Xml.DataObject();
                    DataObj.Data = nuevoDoc.ChildNodes;
                    // The second signer gets "Data2" so its object's Id stays distinct from the
                    // "Data" Id used by other correlatives in the same document.
                    if (correlativo_firmante == "2")
                    {
                        DataObj.Id = "Data2";
                    }
                    else
                    {
                        DataObj.Id = "Data";
                    }

                    // The object must be added before the reference to "#Data" or "#Data2" can
                    // resolve when the signature is computed.
                    OSignedXML.AddObject(DataObj);

                    //'Variables para firmar

                    XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();

                    Reference ReferenceObject = new Reference();

                    KeyInfo KeyInfoObj = new KeyInfo();

                    // 'hack para firmar multiples referencias
                    string[] aReferencias = URIs.Split(",".ToCharArray());

                    Int32 M;
                    Int32 largo = aReferencias.Length;
                    //' Si el docuemnto es a firmar por comple normal
                    Reference[] aReferenceObject = new Reference[largo];

                    // Both cases add one Reference per comma-separated URI. Any other tipo_firma
                    // value adds no content references, and the signature then covers only the
                    // data object.
                    switch (tipo_firma)
                    {
                        case "C":
                            // The enveloped transform removes the Signature element from whatever
                            // a reference covers, so references to an ancestor of the appended
                            // signature stay valid.
                            for (M = 0; M <= aReferencias.Length - 1; M++)
                            {
                                aReferenceObject[M] = new Reference();

                                aReferenceObject[M].Uri = aReferencias[M];
                                aReferenceObject[M].AddTransform(env);
                                // ' Agregar las referencias al objecto
                                OSignedXML.AddReference(aReferenceObject[M]);
                            }
                            break;

                        case "E":
                            // ' Si el documento es enveloping
                            // '     Debe ser pegado con los id de las referencias a los Signature Id

                            URIs = URI_Id_Signature(doc_xml) + URIs;

                            Int32 A;

                            // Same reference building as the "C" case, over the same split list.
                            for (A = 0; A <= aReferencias.Length - 1; A++)
                            {
                                aReferenceObject[A] = new Reference();

                                aReferenceObject[A].Uri = aReferencias[A];
                                aReferenceObject[A].AddTransform(env);
                                // ' Agregar las referencias al objecto
                                OSignedXML.AddReference(aReferenceObject[A]);
                            }
                            break;
                    }

                    // Must use the same Id the object received above, or the reference cannot be
                    // resolved.
                    if (correlativo_firmante == "2")
                    {
                        ReferenceObject.Uri = "#Data2";
                    }
                    else
                    {
                        ReferenceObject.Uri = "#Data";
                    }

                    ReferenceObject.AddTransform(env);
                    // ' Agregar las referencias al objecto
                    OSignedXML.AddReference(ReferenceObject);

                    //' Agrega una clave publica utilizada para firmar a la firma
                    KeyInfoX509Data KeyInfoClause = new KeyInfoX509Data(certificado);
                    // Embeds the signer's certificate, which Validar_Firma later reads back as the
                    // X509Certificate element paired with this Signature.
                    KeyInfoObj.AddClause(KeyInfoClause);
                    OSignedXML.KeyInfo = KeyInfoObj;

                    // ' Ahora se firma el XML
                    try
                    {
                        // Computing the signature digests all references and signs SignedInfo with
                        // the private key. The Id assigned right after this is an attribute of
                        // Signature, outside SignedInfo, so adding it does not invalidate the
                        // value.
                        OSignedXML.ComputeSignature();
                    }
                    catch (Exception exs)
                    {
                        mensaje = mensaje + "-Error al intentar firmar (" + exs.Message.Replace("\r", "").Replace("\n", "") + ")";
                        return mensaje;
                    }

                    //' Agregar identificador unico a la firma
                    OSignedXML.Signature.Id = RUN_firmante + "|" + correlativo_firmante + "|" + numero_firmantes;

                    //' Agregar xml firmante y firma al documento de entrada
                    XmlElement elem1 = OSignedXML.GetXml();

                    // The signature is imported into the input document and appended as the last
                    // child of its root element.
                    doc_xml.DocumentElement.AppendChild(doc_xml.ImportNode(elem1, true));
                   

                    // ' Retornar XML ya firmado en string
                    return doc_xml.InnerXml;
                }

                // Reached only when parameter checks failed; the accumulated error text is
                // returned.
                return mensaje;
            }
            catch (Exception ex)
            {
                // Any unexpected exception is appended to whatever messages were already gathered.
                return mensaje + "-(" + ex.Message + ")";
            }
        }

        /// <summary>
        /// Counts elements with the given tag name, returning 0 if the lookup throws.
        /// </summary>
        private int Contabiliza_Nodo(XmlDocument Xml_Firmado, string nodo)
        {
            try
            {
                return Xml_Firmado.GetElementsByTagName(nodo).Count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns true when some existing Signature already references every requested URI. For
        /// "C" only signatures whose Id starts with this signer's RUN are counted; for "E" every
        /// signature is. For example, with "#a,#b" and an earlier signature by the same RUN
        /// referencing "#a", "#b" and "#Data", two matches equal the two URIs, so the result is
        /// true.
        /// </summary>
        private bool Valida_URI(XmlDocument Xml_Entrada, string URI, string RUT_firmante, string tipo_firma)
        {
            bool invalido = false;
            try
            {
                int encontrados = 0;
                string valor_id = null;
                int n_uri = 0;
                string valor_uri = null;

                XmlNodeList nodos = Xml_Entrada.GetElementsByTagName("Signature");

                string[] aURI = URI.Split(",".ToCharArray());
                int k = aURI.Length;
                foreach (XmlNode nodo in nodos)
                {
                    // The Id written by Firmar_XMLAsync is "RUN|correlative|total", and its first
                    // segment is the RUN. A Signature without an Id throws here, and the catch
                    // then returns true.
                    valor_id = nodo.Attributes.GetNamedItem("Id").Value.Split("|".ToCharArray()).GetValue(0).ToString();
                    switch (tipo_firma)
                    {
                        case "C":
                            if (valor_id == RUT_firmante)
                            {
                                // FirstChild is taken as SignedInfo. Its first two children, the
                                // canonicalization and signature-method elements, are skipped, so
                                // counting starts with the Reference elements at index 2.
                                n_uri = nodo.FirstChild.ChildNodes.Count;

                                for (int i = 2; i <= n_uri - 1; i++)
                                {
                                    valor_uri = nodo.FirstChild.ChildNodes[i].Attributes.GetNamedItem("URI").Value;
                                    for (int j = 0; j <= aURI.Length - 1; j++)
                                    {
                                        if (aURI[j] == valor_uri)
                                        {
                                            encontrados = encontrados + 1;
                                        }
                                    }
                                }
                            }

                            break;

                        case "E":
                            // ' Si es Enveloping

                            n_uri = nodo.FirstChild.ChildNodes.Count;

                            for (int i = 2; i <= n_uri - 1; i++)
                            {
                                valor_uri = nodo.FirstChild.ChildNodes[i].Attributes.GetNamedItem("URI").Value;
                                for (int j = 0; j <= aURI.Length - 1; j++)
                                {
                                    if (aURI[j] == valor_uri)
                                    {
                                        encontrados = encontrados + 1;
                                    }
                                }
                            }

                            break;
                    }
                    // ' Si la cantidad de referencias buscadas es igual a las que estaban dentro de la firma
                    // ' Salir del for
                    if (encontrados == aURI.Length)
                    {
                        // Stops at the first signature covering all requested URIs; otherwise the
                        // count is reset for the next signature.
                        invalido = true;
                        break;
                    }
                    else
                    {
                        encontrados = 0;
                    }
                }

                if (k == 0)
                {
                    invalido = false;
                }
            }
            catch
            {
                // Any parsing failure counts as already signed, which makes Firmar_XMLAsync stop.
                invalido = true;
            }

            // ' Si retorna un false es porque no existe en ningún Signature
            return invalido;
        }

        /// <summary>
        /// Downloads the CRL named in the selected certificate and looks for its serial number
        /// among the entries. It returns "OK", the revocation message, or a download or parse error
        /// message that starts with '-'.
        /// </summary>
        private string Validar_Certificado_CRL(string n_serie)
        {
            string retorno = "OK";

            try
            {
                url_crl = Obtener_URL_CRL();
                WebClient webClient = new WebClient();
                webClient.DownloadData(url_crl);                                    //Download data from the website
                archivo_crl = webClient.DownloadData(url_crl);

                // The CRL bytes are parsed with the Mono X509Crl class.
                X509Crl crl = new X509Crl(archivo_crl);
                foreach (X509Crl.X509CrlEntry entry in crl.Entries)
                {
                    // Each entry's serial bytes are turned into upper-case hex in reverse byte
                    // order, the same text form as the SerialNumber string passed in.
                    if (Byte_a_String(entry.SerialNumber) == n_serie)
                        retorno = "-El certificado esta revocado";
                }
                return retorno;
            }
            catch (Exception ex)
            {
                // Apostrophes are removed from the exception text before it joins the message.
                retorno = "-Error al validar el certificado contra la CRL (" + ex.Message.Replace("'", "") + ")";
                return retorno;
            }
        }



        /// <summary>
        /// Lower-case hex in byte order; {0x01, 0xAB} gives "01ab", and an empty array gives "".
        /// </summary>
        public static string BytesToString(Byte[] bytes)
        {
            string result = "";
            foreach (Byte b in bytes) result += b.ToString("x2");
            return result;
        }

        /// <summary>
        /// Returns the 32-byte SHA-256 hash of the message using a new SHA256Managed instance.
        /// </summary>
        static byte[] GetSha256(byte[] message)
        {
            SHA256Managed sha = new SHA256Managed();
            return sha.ComputeHash(message);
        }

        /// <summary>
        /// Posts a signed XML document as a multipart form upload with a bearer token and returns
        /// the server's response. The XML is loaded first, so malformed input throws before any
        /// request is sent.
        /// </summary>
        public static async Task<HttpResponseMessage> UploadAsync(string xmlFirmado, string url, string token)
        {

            XmlDocument documento_xml = new XmlDocument();

            documento_xml.LoadXml(xmlFirmado);
            
            // Re-serializes the loaded document and sends it as UTF-8 bytes.
            HttpContent httpContent = new ByteArrayContent(Encoding.UTF8.GetBytes(documento_xml.OuterXml));
            
            using (var client = new HttpClient())
            {
                using (var formData = new MultipartFormDataContent())
                {

                    // The server receives the file in the form field "xmlfirmado" with the file
                    // name "firma.xml".
                    formData.Add(httpContent, "xmlfirmado", "firma.xml");

                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    // The response is written to the console and returned as it came.
                    HttpResponseMessage res = await client.PostAsync(url, formData);
                    Console.WriteLine(res.ToString());
                    return res;
                }
            }
        }

        /// <summary>
        /// Checks the planned correlative and signer count against the signatures already in the
        /// document. Existing signatures must number fewer than the total. Each one's Id must state
        /// the same total and, unless the correlative is 0, a different correlative. For example,
        /// with a total of 2, correlative 2 and one existing Id "0123456789|1|2", the check passes;
        /// an existing "…|2|2" makes it fail.
        /// </summary>
        private bool Verifica_Xml_Signatures(System.Xml.XmlDocument documento_xml, string correlativo_firmante, string numero_firmantes)
        {
            try
            {
                int n_firmantes = int.Parse(numero_firmantes);
                int n_correlativo = int.Parse(correlativo_firmante);
                // 'Buscar los signatures de la firma
                System.Xml.XmlNodeList nodos = documento_xml.GetElementsByTagName("Signature");
                int Firmas = nodos.Count;
                string[] aCertificado = new string[3];
                int cantidad = 0;
                int id_firmante = 0;
                int malo = 0;

                // A document that already holds as many signatures as the total allows rejects any
                // further signer.
                if (Firmas < n_firmantes)
                {
                    if (Firmas > 0)
                    {
                        for (int i = 0; i <= Firmas - 1; i++)
                        {
                            // Segment 1 of the Id is the signer's correlative and segment 2 the
                            // total; a missing Id or a non-numeric part throws, and the method
                            // returns false.
                            aCertificado = nodos.Item(i).Attributes.GetNamedItem("Id").Value.Split("|".ToCharArray());
                            id_firmante = System.Convert.ToInt32(aCertificado[1]);
                            cantidad = System.Convert.ToInt32(aCertificado[2]);
                            // 'Si es firma con o sin destino validar que el numero total de firmantes sea similar al parametro
                            if (n_correlativo == 0)
                            {
                                // Correlative 0 only requires the totals to agree.
                                if (n_firmantes != cantidad)
                                {
                                    malo = malo + 1;
                                }
                            }
                            else
                            {
                                //'si es una firma de mi correlativo ...
                                //'...y la cantidad total de firmantes no es igual
                                if (n_firmantes != cantidad | n_correlativo == id_firmante)
                                {
                                    //'no validarlo es error
                                    malo = malo + 1;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The document already has the full number of signatures, so this signer is
                    // not accepted.
                    malo = malo + 1;
                }

                if (malo == 0)
                    return true;
                else
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the text after the first '=' in the formatted CRL Distribution Points extension.
        /// Without the extension the split has only one part and indexing it throws, which
        /// Validar_Certificado_CRL reports as an error.
        /// </summary>
        private string Obtener_URL_CRL()
        {
            string URL = "";
            foreach (X509Extension ext in certificado.Extensions)
            {
                if (ext.Oid.Value == "2.5.29.31")
                {
                    URL = ext.Format(false);
                }
            }
            URL = URL.Split(new[] { '=' })[1];

            return URL;
        }

        /// <summary>
        /// Builds upper-case hex with the bytes in reverse order: {0x01, 0xAB} gives "AB01". An
        /// empty array returns null.
        /// </summary>
        private string Byte_a_String(byte[] arreglo)
        {
            string Valor = null;

            for (int i = 0; i <= arreglo.Length - 1; i++)
                Valor = (arreglo[i].ToString("X2") + Valor);

            return Valor;
        }

        /// <summary>
        /// Joins the existing Signature Ids into "#id1,#id2," with a trailing comma, so a URI list
        /// appended after it stays comma-separated; any failure gives "".
        /// </summary>
        private string URI_Id_Signature(XmlDocument Xml_Entrada)
        {
            string Uris = "";

            try
            {
                XmlNodeList nodos = Xml_Entrada.GetElementsByTagName("Signature");
                foreach (XmlNode nodo in nodos)
                {
                    Uris = Uris + "#" + nodo.Attributes.GetNamedItem("Id").Value + ",";
                }
            }
            catch
            {
                Uris = "";
            }
            return Uris;
        }

        /// <summary>
        /// Builds the selected certificate's chain with online revocation checking for the end
        /// certificate only, allowing 30 seconds for URL retrieval and no relaxed verification
        /// flags. It returns "OK" when the chain reports no status, otherwise the name of the first
        /// status, such as "UntrustedRoot".
        /// </summary>
        public string Valida_Cadena_Confianza()
        {
          
            string retorno = "OK";
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            // The return value of Build is not used; ChainStatus alone decides the result.
            chain.Build(certificado);
            if (chain.ChainStatus.Length > 0)
            {
                retorno = chain.ChainStatus[0].Status.ToString();
                return retorno;
            }
            return retorno;
        }

    }
}
