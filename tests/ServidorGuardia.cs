/*
 * Answers the protection client inside the test process. It listens on loopback on a port the OS
 * picks, serves each connection on its own background thread, optionally over TLS, and reads one
 * JSON object per line, answering with one JSON line. Every request is recorded in Recibidos under
 * a lock, and Ops lists their op values. Tests steer the answers through Accion, Mensaje and
 * TokenMalFirmado, and Pub gives the client the public half of the per-instance RSA key used by
 * Firmar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BelriNor.Tests
{
    // Servidor de protección propio de las pruebas: acepta la sesión y firma con su clave RSA
    public sealed class ServidorGuardia : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port; Puerto reads it after Start.
        /// </summary>
        private readonly TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// A fresh 2048-bit key per instance, so signatures only check out against this instance's
        /// Pub.
        /// </summary>
        private readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly X509Certificate2 cert;
        /// <summary>
        /// Filled by connection threads; readers must lock it, as Ops does.
        /// </summary>
        public readonly List<Dictionary<string, object>> Recibidos = new List<Dictionary<string, object>>();
        /// <summary>
        /// Accion goes out with every heartbeat while it is set; Mensaje goes out once and is then
        /// cleared.
        /// </summary>
        public string Accion, Mensaje;           // lo que contestan los latidos
        /// <summary>
        /// When true, the session signature covers "otra" instead of the token, so it does not
        /// match.
        /// </summary>
        public bool TokenMalFirmado;
        public int Puerto { get { return ((IPEndPoint)tcp.LocalEndpoint).Port; } }
        /// <summary>
        /// false exports only the public parameters.
        /// </summary>
        public string Pub { get { return rsa.ToXmlString(false); } }

        public ServidorGuardia(X509Certificate2 tls = null)
        {
            cert = tls;
            // Started in the constructor, so Puerto is valid as soon as the object exists.
            tcp.Start();
            new Thread(Aceptar) { IsBackground = true }.Start();
        }

        /// <summary>
        /// RSA PKCS#1 v1.5 signature with SHA-256 over the UTF-8 bytes, in Base64.
        /// </summary>
        public string Firmar(string texto) { return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(texto), "SHA256")); }

        public List<string> Ops()
        {
            // Returns a copy made under the lock, so callers can read it while connections keep
            // adding.
            lock (Recibidos) return Recibidos.ConvertAll(d => (string)d["op"]);
        }

        /// <summary>
        /// Dispose stops the listener, which makes AcceptTcpClient throw and ends this loop
        /// quietly.
        /// </summary>
        private void Aceptar()
        {
            try
            {
                while (true)
                {
                    TcpClient c = tcp.AcceptTcpClient();
                    // c is declared inside the loop, so each thread captures its own client.
                    new Thread(() => Atender(c)) { IsBackground = true }.Start();
                }
            }
            catch { }
        }

        private void Atender(TcpClient c)
        {
            try
            {
                Stream s = c.GetStream();
                // Without a certificate the connection stays plain TCP.
                if (cert != null) { var ssl = new SslStream(s); ssl.AuthenticateAsServer(cert); s = ssl; }
                var r = new StreamReader(s, Encoding.UTF8);
                // No BOM, so the client's first line starts cleanly; AutoFlush sends each answer
                // at once.
                var w = new StreamWriter(s, new UTF8Encoding(false)) { AutoFlush = true };
                string linea;
                // ReadLine returns null when the client closes; any error also ends the connection
                // silently.
                while ((linea = r.ReadLine()) != null)
                {
                    var m = json.Deserialize<Dictionary<string, object>>(linea);
                    // Recorded before answering, so once a reply arrives the request is already
                    // visible in Recibidos.
                    lock (Recibidos) Recibidos.Add(m);
                    w.WriteLine(json.Serialize(Contestar(m)));
                }
            }
            catch { }
        }

        private Dictionary<string, object> Contestar(Dictionary<string, object> m)
        {
            // Every answer carries ok=true; an unknown op gets nothing else.
            var r = new Dictionary<string, object> { { "ok", true } };
            switch ((string)m["op"])
            {
                case "inicio":
                    r["token"] = "sesion-1";
                    r["firma"] = TokenMalFirmado ? Firmar("otra") : Firmar("sesion-1");
                    r["intervalo"] = 5;
                    r["ventanas"] = 2;
                    // The cheat list is signed over version, process pattern and window title
                    // joined by "|": "3|trampa*|Cheat Engine".
                    r["hacks"] = new Dictionary<string, object> { { "v", 3 }, { "procesos", new[] { "trampa*" } }, { "titulos", new[] { "Cheat Engine" } },
                        { "firma", Firmar("3|trampa*|Cheat Engine") } };
                    break;
                case "hb":
                    if (Accion != null) r["accion"] = Accion;
                    if (Mensaje != null) { r["mensaje"] = Mensaje; Mensaje = null; }
                    break;
            }
            return r;
        }

        /// <summary>
        /// Only the listener is stopped; open connections end when their clients close.
        /// </summary>
        public void Dispose() { tcp.Stop(); }
    }
}
