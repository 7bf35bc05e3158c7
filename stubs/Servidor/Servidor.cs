// Stand-in for the signer's web server, which can't be had here: the web API (login, the page
// to sign, anular) and the SignalR 2 hub "hubMensaje", of which it speaks only the part that
// Microsoft.AspNet.SignalR.Client 2.4.2 uses for Start() and Invoke(). It prints one line for
// each thing it is asked, and at start, for each page in its data folder, the unitydoprocess:
// link that opens the signer for that page. Settings are clave=valor arguments (see Ajustes).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using Formatting = Newtonsoft.Json.Formatting;
using Newtonsoft.Json.Linq;

namespace Servidor
{
    public class Servidor
    {
        public readonly Dictionary<string, string> Ajustes = new Dictionary<string, string>
        {
            ["url"] = "http://localhost:49220",
            ["usuario"] = "YOUR_USERNAME",
            ["password"] = "YOUR_PASSWORD",
            ["version"] = "1.1",
            ["productCode"] = "{6F1D6C5B-2E4A-4C8B-9A53-0D2B7E4F1A90}",
            ["clave"] = "YOUR_DECRYPTION_KEY",
            ["datos"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datos"),
            // Campos del enlace que no salen de la hoja.
            ["tipo"] = "RDG",
            ["run"] = "12345678-9",
            ["correlativo"] = "1",
            ["firmantes"] = "1",
            ["tipoFirma"] = "C",
        };
        public event Action<string> Anotado;
        readonly HttpListener oyente = new HttpListener();
        readonly ConcurrentDictionary<string, bool> tokens = new ConcurrentDictionary<string, bool>();
        readonly ConcurrentDictionary<string, HttpListenerResponse> conexiones = new ConcurrentDictionary<string, HttpListenerResponse>();

        public Servidor(IEnumerable<string> argumentos)
        {
            foreach (string argumento in argumentos)
            {
                int igual = argumento.IndexOf('=');
                Ajustes[argumento.Substring(0, igual)] = argumento.Substring(igual + 1);
            }
        }

        static void Main(string[] args)
        {
            var servidor = new Servidor(args);
            servidor.Anotado += Console.WriteLine;
            servidor.Iniciar();
            Console.WriteLine("Servidor en " + servidor.Ajustes["url"]);
            foreach (string archivo in Directory.GetFiles(servidor.Ajustes["datos"], "*.xml"))
            {
                string[] libroHoja = Path.GetFileNameWithoutExtension(archivo).Split('_');
                Console.WriteLine("Libro " + libroHoja[0] + ", hoja " + libroHoja[1] + ": " + servidor.Enlace(libroHoja[0], libroHoja[1], servidor.Ajustes["run"], servidor.Ajustes["correlativo"], servidor.Ajustes["firmantes"]));
            }
            Thread.Sleep(Timeout.Infinite);
        }

        public void Iniciar()
        {
            oyente.Prefixes.Add(Ajustes["url"].TrimEnd('/') + "/");
            oyente.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var contexto = await oyente.GetContextAsync();
                    var atencion = Task.Run(() => Atender(contexto));
                }
            });
        }

        // Campos en el orden en que FirmaXmlAsync los lee, cifrados como Decrypt los lee, y el contexto.
        public string Enlace(string libro, string hoja, string run, string correlativo, string firmantes)
        {
            string folio = Pagina(libro, hoja).SelectSingleNode("//*[@Id]").Attributes["Id"].Value;
            string cookie = string.Join("|", Guid.NewGuid().ToString().Split('-').Take(4));
            string campos = string.Join("|", Ajustes["tipo"], run, "#" + folio, hoja, libro, correlativo, firmantes, Ajustes["tipoFirma"], Ajustes["url"], Ahora(), cookie);
            using (var md5 = MD5.Create())
            using (var tdes = TripleDES.Create())
            {
                tdes.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(Ajustes["clave"]));
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.PKCS7;
                byte[] datos = Encoding.UTF8.GetBytes(campos);
                string cifrado = Convert.ToBase64String(tdes.CreateEncryptor().TransformFinalBlock(datos, 0, datos.Length));
                return "unitydoprocess:%5C%5C" + cifrado.Replace("+", "*") + "%7C" + Guid.NewGuid();
            }
        }

        static string Ahora()
        {
            return DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }

        XmlDocument Pagina(string libro, string hoja)
        {
            string archivo = Path.Combine(Ajustes["datos"], libro + "_" + hoja + ".xml");
            if (!File.Exists(archivo))
                return null;
            var pagina = new XmlDocument { PreserveWhitespace = true };
            pagina.Load(archivo);
            return pagina;
        }

        void Anotar(string linea)
        {
            Anotado?.Invoke(linea);
        }

        async Task Atender(HttpListenerContext c)
        {
            NameValueCollection q = c.Request.QueryString;
            string ruta = c.Request.Url.AbsolutePath;
            string accion = ruta.Substring(ruta.LastIndexOf('/') + 1);
            string autorizacion = c.Request.Headers["Authorization"] ?? "";
            try
            {
                if (ruta.EndsWith("/api/login/authenticate"))
                {
                    if (q["username"] != Ajustes["usuario"] || q["password"] != Ajustes["password"])
                    {
                        Responder(c, 401, null);
                        return;
                    }
                    string token = Guid.NewGuid().ToString("N");
                    tokens[token] = true;
                    Anotar("login " + q["username"]);
                    Responder(c, 200, new JObject { ["token"] = token, ["version"] = Ajustes["version"], ["productCode"] = Ajustes["productCode"] });
                }
                else if (ruta.Contains("/api/customers/"))
                {
                    if (!autorizacion.StartsWith("Bearer ") || !tokens.ContainsKey(autorizacion.Substring(7)))
                        Responder(c, 401, null);
                    else if (accion == "retornaxml")
                    {
                        XmlDocument pagina = Pagina(q["libro"], q["hoja"]);
                        Anotar("retornaxml libro=" + q["libro"] + " hoja=" + q["hoja"] + (pagina == null ? ": no existe" : ""));
                        if (pagina == null)
                        {
                            Responder(c, 404, null);
                            return;
                        }
                        // La hoja lleva la hora del servidor al momento de entregarla.
                        XmlNode timestamp = pagina.SelectSingleNode("/data/timestamp");
                        if (timestamp != null)
                            timestamp.InnerText = Ahora();
                        Responder(c, 200, new JObject { ["Xml"] = pagina.OuterXml });
                    }
                    else if (accion == "anular")
                    {
                        Anotar("anular cookie=" + q["cookie"] + " idlibro=" + q["idlibro"] + " hoja=" + q["hoja"] + " lado=" + q["lado"] + " idtransaccion=" + q["idtransaccion"]);
                        Responder(c, 200, new JValue(true));
                    }
                    else
                        Responder(c, 404, null);
                }
                else if (ruta.Contains("/signalr/"))
                    await SignalR(c, accion, q["connectionToken"]);
                else
                    Responder(c, 404, null);
            }
            catch (Exception e)
            {
                Anotar("error " + ruta + ": " + e.Message);
                c.Response.Abort();
            }
        }

        async Task SignalR(HttpListenerContext c, string accion, string id)
        {
            switch (accion)
            {
                case "negotiate":
                    // The connection token here is the bare connection id, and later requests find
                    // their stream by that value as given; a SignalR 2 server sends a protected
                    // token instead.
                    id = Guid.NewGuid().ToString();
                    // TryWebSockets false turns the SignalR 2 client away from WebSockets; unlike
                    // a SignalR 2 server, this stub then serves only the server-sent-events stream
                    // on connect and ignores the transport query parameter.
                    Responder(c, 200, new JObject
                    {
                        ["ConnectionToken"] = id,
                        ["ConnectionId"] = id,
                        ["KeepAliveTimeout"] = 20.0,
                        ["DisconnectTimeout"] = 30.0,
                        ["TryWebSockets"] = false,
                        ["ProtocolVersion"] = "2.0",
                        ["TransportConnectTimeout"] = 5.0,
                    });
                    break;
                case "connect":
                    c.Response.ContentType = "text/event-stream";
                    c.Response.SendChunked = true;
                    conexiones[id] = c.Response;
                    if (Enviar(id, "{\"C\":\"0\",\"S\":1,\"M\":[]}"))
                        do await Task.Delay(10000); while (Enviar(id, "{}"));
                    break;
                case "start":
                    Responder(c, 200, new JObject { ["Response"] = "started" });
                    break;
                // Each call is passed on unchanged to the connection named by its first argument,
                // and the reply carries only its I. The hub name is never checked here, whereas a
                // SignalR 2 server runs the named hub method and rejects a hub it cannot resolve.
                case "send":
                    string cuerpo = new StreamReader(c.Request.InputStream).ReadToEnd();
                    JObject llamada = JObject.Parse(HttpUtility.UrlDecode(cuerpo.Substring(cuerpo.IndexOf('=') + 1)));
                    JArray argumentos = (JArray)llamada["A"];
                    string contexto = (string)argumentos[0];
                    Anotar(llamada["M"] + " " + contexto + " " + argumentos[1]);
                    // El contexto es la conexión de la página que abrió el firmador.
                    var aviso = new JObject { ["C"] = Guid.NewGuid().ToString(), ["M"] = new JArray(new JObject { ["H"] = llamada["H"], ["M"] = llamada["M"], ["A"] = argumentos }) };
                    Enviar(contexto, aviso.ToString(Formatting.None));
                    Responder(c, 200, new JObject { ["I"] = llamada["I"] });
                    break;
                case "abort":
                    if (conexiones.TryRemove(id, out HttpListenerResponse flujo))
                        flujo.Abort();
                    Responder(c, 200, null);
                    break;
                default:
                    Responder(c, 404, null);
                    break;
            }
        }

        bool Enviar(string id, string trama)
        {
            if (!conexiones.TryGetValue(id, out HttpListenerResponse flujo))
                return false;
            try
            {
                byte[] datos = Encoding.UTF8.GetBytes("data: " + trama + "\n\n");
                lock (flujo)
                {
                    flujo.OutputStream.Write(datos, 0, datos.Length);
                    flujo.OutputStream.Flush();
                }
                return true;
            }
            catch
            {
                conexiones.TryRemove(id, out flujo);
                flujo?.Abort();
                return false;
            }
        }

        static void Responder(HttpListenerContext c, int estado, JToken cuerpo)
        {
            c.Response.StatusCode = estado;
            if (cuerpo != null)
            {
                byte[] datos = Encoding.UTF8.GetBytes(cuerpo.ToString(Formatting.None));
                c.Response.ContentType = "application/json";
                c.Response.ContentLength64 = datos.Length;
                c.Response.OutputStream.Write(datos, 0, datos.Length);
            }
            c.Response.Close();
        }
    }
}
