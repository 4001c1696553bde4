using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

namespace CalreVo.Cliente
{
    // Cliente del launcher para sesiones/licencia/escudo: una línea JSON por
    // solicitud, con TLS opcional.
    public class Conexion : IDisposable
    {
        private readonly TcpClient cli;
        private readonly StreamReader lec;
        private readonly StreamWriter esc;

        public Conexion(string host, int puerto) : this(host, puerto, false, null) { }

        // tls: el canal se cifra; certHuella (lo que imprime el server al arrancar)
        // fija el certificado — así no pasa nadie que se ponga en el medio.
        public Conexion(string host, int puerto, bool tls, string certHuella)
        {
            cli = new TcpClient();
            // La conexión se corta a los 8 s aunque el SO tarde más en dar timeout de SYN.
            IAsyncResult ar = cli.BeginConnect(host, puerto, null, null);
            // If WaitOne returns false, the 8 s have passed. The client is closed so the pending
            // connect does not linger.
            if (!ar.AsyncWaitHandle.WaitOne(8000))
            {
                try { cli.Close(); } catch { }
                throw new IOException("sin respuesta al conectar");
            }
            try
            {
                // EndConnect rethrows a refused or failed connect, and the catch below then closes
                // the socket.
                cli.EndConnect(ar);
                cli.ReceiveTimeout = 10000;   // sin órdenes ni tráfico un rato, cae
                cli.SendTimeout = 10000;
                Stream stream = cli.GetStream();
                stream.ReadTimeout = 10000;
                stream.WriteTimeout = 10000;
                if (tls)
                {
                    // The pin is compared in uppercase without spaces, so a fingerprint pasted
                    // with spaces or in lowercase still matches.
                    string huella = (certHuella ?? "").Replace(" ", "").ToUpperInvariant();
                    SslStream ssl = new SslStream(stream, false, delegate(object o, X509Certificate cert, X509Chain cadena, SslPolicyErrors errores)
                    {
                        // Chain or name errors pass only for an exact pinned thumbprint. With no
                        // fingerprint configured, any such error rejects the server.
                        if (errores == SslPolicyErrors.None) return true;     // CA válida (certificado público)
                        return huella.Length > 0 && cert != null &&
                               new X509Certificate2(cert).Thumbprint == huella; // o el del server, fijado
                    });
                    // Only TLS 1.2 is offered.
                    ssl.AuthenticateAsClient(host, null, SslProtocols.Tls12, true);   // y además revocación
                    ssl.ReadTimeout = 10000;
                    ssl.WriteTimeout = 10000;
                    stream = ssl;
                }
                lec = new StreamReader(stream, Encoding.UTF8);
                // UTF-8 without BOM and AutoFlush, so each request line reaches the server as soon
                // as it is written.
                esc = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch
            {
                try { cli.Close(); } catch { }   // rechazada o TLS fallido: no queda el socket abierto
                throw;
            }
        }

        public Dictionary<string, object> Enviar(Dictionary<string, object> msg)
        {
            // One request line gets one reply line. Replies carry no id, so calls on one
            // connection must not overlap.
            esc.WriteLine(J.Serialize(msg));
            string linea = lec.ReadLine();
            // null means end of stream: the server closed its side.
            if (linea == null) throw new IOException("el servidor cerró la conexión");
            // A reply that cannot be parsed gives an empty dictionary, so callers see missing keys
            // instead of an exception.
            try { return J.Deserialize<Dictionary<string, object>>(linea); }
            catch { return new Dictionary<string, object>(); }
        }

        public void Dispose() { try { cli.Close(); } catch { } }

        private static readonly JavaScriptSerializer J = new JavaScriptSerializer();
    }
}
