/*
 * Sets up what the signer's end-to-end tests share: a temporary data folder read by test servers
 * on free ports, a separate HOME with its own Mono certificate store for each signer, and one log
 * of every line those servers report. Tests start the signer under mono with one of those HOME
 * folders and a link, may type keys into one of its windows with xdotool, and poll that log for an
 * expected line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FirmaMultiBrowser.Tests
{
    // The server stand-in, the signers' certificate stores and the signer run as a user runs it,
    // under the Xvfb display that the test command gives.
    public class Entorno
    {
        static readonly string Carpeta = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Datos = Path.Combine(Path.GetTempPath(), "firma-datos-" + Guid.NewGuid().ToString("N"));
        public readonly string FirmanteA = Almacen("12345678-9");
        public readonly string FirmanteB = Almacen("11111111-1");
        /// <summary>
        /// Same RUN as FirmanteA but in its own HOME, so deleting this store's Trust folder leaves
        /// FirmanteA's store untouched.
        /// </summary>
        public readonly string FirmanteSinRaiz = Almacen("12345678-9");
        public readonly string Fecha = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        /// <summary>
        /// Holds every line logged by any server from Iniciar, in arrival order. It has its own
        /// lock because Anotado fires on the servers' request threads.
        /// </summary>
        readonly List<string> lineas = new List<string>();
        public readonly Servidor.Servidor Servidor;

        public Entorno()
        {
            Directory.CreateDirectory(Datos);
            // A certificate whose CA is not among the user's trusted roots.
            Directory.Delete(Path.Combine(FirmanteSinRaiz, ".config/.mono/certs/Trust"), true);
            File.Copy(Path.Combine(Carpeta, "datos", "1_1.xml"), Path.Combine(Datos, "1_1.xml"));
            Servidor = Iniciar();
        }

        public Servidor.Servidor Iniciar(params string[] ajustes)
        {
            var servidor = new Servidor.Servidor(new[] { "url=http://localhost:" + PuertoLibre(), "datos=" + Datos }.Concat(ajustes));
            servidor.Anotado += linea => { lock (lineas) lineas.Add(linea); };
            servidor.Iniciar();
            return servidor;
        }

        public static int PuertoLibre()
        {
            var oyente = new TcpListener(IPAddress.Loopback, 0);
            oyente.Start();
            int puerto = ((IPEndPoint)oyente.LocalEndpoint).Port;
            oyente.Stop();
            return puerto;
        }

        public void Hoja(string libroHoja, string xml)
        {
            File.WriteAllText(Path.Combine(Datos, libroHoja + ".xml"), xml);
        }

        static string Almacen(string rut)
        {
            string home = Path.Combine(Path.GetTempPath(), "firma-home-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            var psi = new ProcessStartInfo("bash", Path.Combine(Carpeta, "certificado.sh") + " " + rut) { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = home;
            // With XDG_CONFIG_HOME unset, the config folder defaults to HOME/.config, which is
            // where the constructor and Certificado look for .mono/certs.
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            return home;
        }

        public static X509Certificate2 Certificado(string home)
        {
            return new X509Certificate2(Directory.GetFiles(Path.Combine(home, ".config/.mono/certs/My"))[0]);
        }

        // Starts the signer from the link, answers the window whose name matches 'ventana' with
        // 'teclas' (xdotool), and returns what the server received until 'hasta' was received.
        public List<string> Ejecutar(string enlace, string home, string ventana, string teclas, Func<string, bool> hasta)
        {
            int desde;
            // The count is taken before the signer starts, so only lines logged during this run
            // are searched and returned.
            lock (lineas) desde = lineas.Count;
            var psi = new ProcessStartInfo("mono", Path.Combine(Carpeta, "FirmaMultiBrowser.exe") + " \"" + enlace + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            psi.EnvironmentVariables["LANG"] = "es_CL.UTF-8";
            using (var firmador = Process.Start(psi))
            {
                try
                {
                    if (teclas != null)
                    {
                        // xdotool waits up to 40 seconds for a visible window whose name matches
                        // the pattern, takes the last match, focuses it and sends the keys. TECLAS
                        // is left unquoted, so "Home Return" becomes two key arguments.
                        var xdotool = new ProcessStartInfo("bash", "-c 'W=$(timeout 40 xdotool search --sync --onlyvisible --name \"$VENTANA\" | tail -1) && xdotool windowfocus --sync $W key $TECLAS'") { UseShellExecute = false };
                        xdotool.EnvironmentVariables["VENTANA"] = ventana;
                        xdotool.EnvironmentVariables["TECLAS"] = teclas;
                        using (var p = Process.Start(xdotool))
                            p.WaitForExit();
                    }
                    // Polls 600 times at 100 ms, about 60 seconds after any keys are sent, under
                    // the same lock the servers write with.
                    for (int i = 0; i < 600; i++)
                    {
                        lock (lineas)
                            if (lineas.Skip(desde).Any(hasta))
                                return lineas.Skip(desde).ToList();
                        Thread.Sleep(100);
                    }
                    throw new TimeoutException(string.Join("\n", lineas.Skip(desde)));
                }
                finally
                {
                    // A signer still running once the line arrived or the wait failed is killed,
                    // so it does not linger into the next test.
                    if (!firmador.HasExited)
                        firmador.Kill();
                }
            }
        }

        // Runs the signer to its last message for the link's context: {numero, text}.
        public JObject Firmar(string enlace, string home, string ventana, string teclas)
        {
            // The context is the text after the link's last %7C, which is the GUID that Enlace
            // appends.
            string contexto = enlace.Substring(enlace.LastIndexOf("%7C") + 3);
            // Log lines read "Send <context> <json>". Searching for a space from index 5 skips
            // "Send " and finds the space after the context. The JSON's certificado object holds
            // numero and text.
            Func<string, JObject> mensaje = linea => (JObject)JObject.Parse(linea.Substring(linea.IndexOf(' ', 5) + 1))["certificado"];
            var mias = new Func<string, bool>(linea => linea.StartsWith("Send " + contexto + " "));
            // Numero 999 is the "Cargando..." progress message, so the wait ends at the first poll
            // that finds any other message for this context.
            List<string> recibidos = Ejecutar(enlace, home, ventana, teclas, linea => mias(linea) && (string)mensaje(linea)["numero"] != "999");
            return mensaje(recibidos.Last(mias));
        }
    }

    [CollectionDefinition("Firma")]
    public class Coleccion : ICollectionFixture<Entorno> { }
}
