using System;
using System.Collections.Generic;
using System.Linq;

namespace CalreVo.Cliente
{
    public class ResultadoInicio
    {
        public bool Ok;             // inicio autorizado
        public string Motivo;       // si Ok=false: por qué se deniega
        public string Detalle;
        public string Token;
        public int Intervalo;
        /// <summary>
        /// Iniciar clamps this value to 0–30, whatever the server sends.
        /// </summary>
        public int Esperar;         // segundos de pausa (0-30) que pide el servidor
    }

    /// <summary>Canal con el servidor de guardia desde el cliente. Mantiene la
    /// conexión viva y agrupa latidos + cierre.</summary>
    public class GuardCliente
    {
        private readonly string host;
        private readonly int puerto;
        private readonly string baseDir;
        private readonly List<string> archivos;
        // Procesos y títulos vetados propios del juego; vacíos si no hay.
        private readonly string[] procesosVetados;
        private readonly string[] titulosVetados;
        // Clave pública del servidor (XML RSA) para verificar cada firma recibida.
        private readonly string servidorPub;
        // Listas de hacks recibidas del servidor al iniciar (verificadas con su firma).
        public string[] HacksProcesos { get; private set; }
        public string[] HacksTitulos { get; private set; }
        public int HacksVersion { get; private set; }
        public int FirmasMemVersion { get; private set; }
        public int FirmasMemCount { get { return firmasMem.Count; } }
        // Avisos del servidor para el jugador.
        private readonly Queue<string> avisos = new Queue<string>();
        private List<Memoria.Firma> firmasMem = new List<Memoria.Firma>();
        /// <summary>
        /// Passed to Externos.Buscar so the external scan never inspects this client.
        /// </summary>
        private readonly int pidPropio = System.Diagnostics.Process.GetCurrentProcess().Id;
        private Conexion con;
        private string token;
        private long seq;
        private int latidoN;

        // Cerrojo de sesión: serializa el envío del latido y el cierre, uno
        // cada vez, ninguno pisa al otro.
        private readonly object bloqueo = new object();
        public int Intervalo { get; private set; }
        public string Hwid { get; set; }
        public int JuegoPid { get; set; }
        /// <summary>Entradas permitidas (nombres o rutas) que los escaneos de
        /// módulos del juego y de procesos externos no reportan.</summary>
        public string[] ModulosPermitidos { get; set; }
        // Resuelve la ruta relativa de cada archivo a su ubicación local; si es
        // null se usa baseDir.
        public Func<string, string> RutaLocal { get; set; }
        // Transporte: canal cifrado y huella del certificado del servidor para fijarlo.
        public bool Tls { get; set; }
        public string CertHuella { get; set; }

        // Tope de ventanas que asigna el servidor.
        public int MaxVentanas { get; private set; }

        /// <summary>Devuelve y consume el siguiente aviso pendiente del servidor.
        /// El cerrojo evita que un aviso se pierda si dos hilos vacían la cola a la vez.</summary>
        public string TomarAviso()
        {
            lock (avisos) return avisos.Count > 0 ? avisos.Dequeue() : null;
        }

        public GuardCliente(string host, int puerto, string baseDir, IEnumerable<string> archivos,
                            string[] procesosVetados = null, string[] titulosVetados = null,
                            string servidorPub = null)
        {
            this.host = host;
            this.puerto = puerto;
            this.baseDir = baseDir;
            // Copied once, so later changes to the caller's collection do not affect the files
            // hashed.
            this.archivos = (archivos ?? Enumerable.Empty<string>()).ToList();
            this.procesosVetados = procesosVetados ?? new string[0];
            this.titulosVetados = titulosVetados ?? new string[0];
            this.servidorPub = servidorPub;
            Intervalo = 30;
            // Computed once at construction; callers may overwrite it before Iniciar.
            Hwid = Hardware.Hwid();
            HacksProcesos = new string[0];
            HacksTitulos = new string[0];
        }

        private void LeerHacks(Dictionary<string, object> r)
        {
            object h;
            var ob = r.TryGetValue("hacks", out h) ? h as Dictionary<string, object> : null;
            if (ob == null) return;
            var p = Lista(ob, "procesos");
            var t = Lista(ob, "titulos");
            var v = (int)Num(ob, "v", 0);
            // The canonical signed text is "v|procesos joined by \n|titulos joined by \n". For
            // example, v=3, procesos [a,b] and titulos [x] give "3|a\nb|x". On failure the
            // previous lists and version stay.
            if (!FirmaServidor.Verificar(servidorPub, v + "|" + string.Join("\n", p) + "|" + string.Join("\n", t),
                Str(ob, "firma"))) return;  // firma inválida → se ignora el bloque
            HacksProcesos = p;
            HacksTitulos = t;
            HacksVersion = v;
        }

        private void LeerFirmas(Dictionary<string, object> r)
        {
            object f;
            var of = r.TryGetValue("firmas", out f) ? f as Dictionary<string, object> : null;
            if (of == null) return;
            var v = (int)Num(of, "v", 0);
            object lo;
            var lista = of.TryGetValue("firmas", out lo) ? lo as System.Collections.IEnumerable : null;
            var canon = new List<string>();
            var nuevas = new List<Memoria.Firma>();
            // A string is itself IEnumerable of chars, so it is excluded explicitly.
            if (lista != null && !(lo is string))
                foreach (var item in lista)
                {
                    var d = item as Dictionary<string, object>;
                    if (d == null) continue;
                    var nombre = Str(d, "nombre") ?? ""; var patron = Str(d, "patron") ?? ""; var dir = Str(d, "direccion") ?? "";
                    // Every raw entry goes into the signed text, including ones Memoria.Parse
                    // rejects, so the signature covers the list exactly as sent.
                    canon.Add(nombre + "@" + dir + "=" + patron);
                    var fir = Memoria.Parse(nombre, patron, dir);
                    if (fir != null) nuevas.Add(fir);
                }
            var txt = v + "|" + string.Join("\n", canon.ToArray());
            if (!FirmaServidor.Verificar(servidorPub, txt, Str(of, "firma"))) return;
            // The list is replaced whole, and only after verification. A bad signature leaves the
            // earlier list in use.
            firmasMem = nuevas;
            FirmasMemVersion = v;
        }

        private static string[] Lista(Dictionary<string, object> d, string k)
        {
            object o;
            var lista = d.TryGetValue(k, out o) ? o as System.Collections.IEnumerable : null;
            var res = new List<string>();
            if (lista != null && !(o is string))
                foreach (var item in lista) { if (item != null) res.Add(item.ToString()); }
            return res.ToArray();
        }

        /// <summary>Verifica integridad y solicita inicio autorizando una sesión
        /// para la clave.</summary>
        public ResultadoInicio Iniciar(string licencia, string version)
        {
            var hashes = new Dictionary<string, object>();
            // RutaLocal resuelve la ruta reportada (relativa) a donde vive el
            // archivo en ESTA máquina. Sin ella se usa el layout del cliente
            // (Manifiesto: <baseDir>/<relativo>).
            if (RutaLocal == null)
            {
                foreach (var kv in Integridad.Manifiesto(baseDir, archivos))
                    hashes[kv.Key] = kv.Value;
            }
            else
            {
                foreach (var rel in archivos)
                {
                    var ruta = RutaLocal(rel);
                    // A missing file reports "" so the server still sees the entry.
                    hashes[rel] = (ruta != null && System.IO.File.Exists(ruta)) ? Integridad.HashArchivo(ruta) : "";
                }
            }

            con = new Conexion(host, puerto, Tls, CertHuella);
            var r = con.Enviar(new Dictionary<string, object> {
                {"op", "inicio"}, {"lic", licencia}, {"hwid", Hwid}, {"version", version},
                {"hashes", hashes}
            });
            var res = new ResultadoInicio();
            if (EsOk(r))
            {
                token = Str(r, "token");
                // A missing firma yields null, which Verificar rejects whenever a public key is
                // set.
                if (!FirmaServidor.Verificar(servidorPub, token, Str(r, "firma")))
                {
                    // Servidor no confiable (firma del token inválida): denegar inicio local.
                    res.Ok = false; res.Motivo = "servidor_no_confiable";
                    Cerrar(); return res;
                }
                Intervalo = (int)Num(r, "intervalo", 30);
                res.Ok = true; res.Token = token; res.Intervalo = Intervalo;
                // Pausa (0-30 s) que pide el servidor.
                res.Esperar = (int)Math.Max(0, Math.Min(30, Num(r, "esperar", 0)));
                MaxVentanas = (int)Math.Max(0, Num(r, "ventanas", 0));
                LeerHacks(r);
                LeerFirmas(r);
                // seq restarts with each new session.
                seq = 0;
            }
            else
            {
                res.Ok = false;
                res.Motivo = Str(r, "motivo");
                res.Detalle = Str(r, "detalle");
                Cerrar();
            }
            return res;
        }

        /// <summary>Envía un latido. Devuelve "ok", "expulsar" o "error:...".
        /// Tolera blips transitorios: a la primera ronda fallida abre una conexión
        /// nueva y reintenta. Los escaneos se hacen fuera del cerrojo; el envío
        /// va serializado con el cerrojo de sesión.</summary>
        public string Latido(IEnumerable<string> extra = null)
        {
            // Procesos vetados: listas propias más las recibidas del servidor.
            var sospechosos = Procesos.Sospechosos(
                procesosVetados.Concat(HacksProcesos),
                titulosVetados.Concat(HacksTitulos));
            if (extra != null) sospechosos.AddRange(extra);

            // Módulos cargados en el proceso del juego.
            List<string> modulosSospechosos = null;
            if (JuegoPid > 0)
            {
                try { modulosSospechosos = Modulos.Sospechosos(JuegoPid, baseDir, ModulosPermitidos); }
                catch { modulosSospechosos = null; }
            }

            // Firmas de memoria en el proceso del juego.
            List<string> firmasMem = null;
            if (JuegoPid > 0 && FirmasMemCount > 0)
            {
                // This local shadows the field. this.firmasMem is the signature list, and the
                // local holds the hits.
                try { firmasMem = Memoria.Buscar(JuegoPid, this.firmasMem, 300, 2000); }
                catch { firmasMem = null; }
            }

            // Firmas de memoria en el resto de procesos; las libres (sin
            // dirección) solo se buscan uno de cada seis latidos.
            List<string> externos = null;
            if (FirmasMemCount > 0)
            {
                // Free signatures run on the 1st, 7th, 13th… heartbeat. Interlocked keeps the
                // count exact if Latido runs concurrently.
                var conLibres = System.Threading.Interlocked.Increment(ref latidoN) % 6 == 1;
                try { externos = Externos.Buscar(JuegoPid, pidPropio, this.firmasMem, ModulosPermitidos, 2500, 64, 256, conLibres); }
                catch { externos = null; }
            }

            lock (bloqueo)
            {
                // Rechecked under the lock because Fin may have closed the session while the scans
                // ran.
                if (token == null) return "error:sin_sesion";  // sesión ya cerrada (fin/expulsión)

                var p = new Dictionary<string, object> { {"op", "hb"}, {"token", token} };
                if (sospechosos.Count > 0) p["detecciones"] = sospechosos.ToArray<object>();
                // The *Scan flags tell the server a scan ran even when it found nothing. A failed
                // or skipped scan sends neither the flag nor results.
                if (modulosSospechosos != null) p["juegoScan"] = 1;
                if (modulosSospechosos != null && modulosSospechosos.Count > 0)
                    p["modulos"] = modulosSospechosos.ToArray<object>();
                if (firmasMem != null) p["firmasScan"] = 1;
                if (firmasMem != null && firmasMem.Count > 0)
                    p["firmasMemoria"] = firmasMem.ToArray<object>();
                if (externos != null) p["externosScan"] = 1;
                if (externos != null && externos.Count > 0)
                    p["externos"] = externos.ToArray<object>();

                Dictionary<string, object> r = null;
                for (int intento = 0; intento < 2 && r == null; intento++)
                {
                    try
                    {
                        if (con == null) con = new Conexion(host, puerto, Tls, CertHuella);
                        // seq advances on every attempt, so a retry carries a new number.
                        seq++;
                        p["seq"] = seq;
                        r = con.Enviar(p);
                    }
                    catch { try { if (con != null) con.Dispose(); } catch { } con = null; }
                }
                if (r == null) return "error:conexion";      // ambos intentos fallaron
                if (!EsOk(r)) return "error:" + (Str(r, "motivo") ?? "conexion");  // no autorizado
                if (r.ContainsKey("ventanas")) MaxVentanas = (int)Math.Max(0, Num(r, "ventanas", 0));
                var msg = Str(r, "mensaje");
                if (!string.IsNullOrEmpty(msg))
                    lock (avisos) { if (avisos.Count < 10) avisos.Enqueue(msg.Length > 200 ? msg.Substring(0, 200) : msg); }
                return Str(r, "accion") == "expulsar" ? "expulsar" : "ok";
            }
        }

        public bool Activa { get { return token != null; } }

        public void Fin()
        {
            lock (bloqueo)
            {
                if (token != null)
                {
                    try
                    {
                        // Fin reconnects if needed so the server is told the session ended. Any
                        // failure is ignored and the local session is closed anyway.
                        if (con == null) con = new Conexion(host, puerto, Tls, CertHuella);
                        con.Enviar(new Dictionary<string, object> { {"op", "fin"}, {"token", token} });
                    }
                    catch { }
                }
                Cerrar();
            }
        }

        private void Cerrar()
        {
            if (con != null) con.Dispose();
            con = null; token = null;
        }

        private static bool EsOk(Dictionary<string, object> r)
        {
            object o;
            // Only a real boolean true counts. "true" as a string or 1 is treated as failure.
            return r != null && r.TryGetValue("ok", out o) && o is bool && (bool)o;
        }

        private static string Str(Dictionary<string, object> r, string k)
        {
            object o;
            return (r != null && r.TryGetValue(k, out o) && o != null) ? o.ToString() : null;
        }

        private static long Num(Dictionary<string, object> r, string k, long def)
        {
            object o;
            if (r != null && r.TryGetValue(k, out o) && o != null)
            {
                // Example: "15" or 15.0 gives 15. A non-numeric value falls back to def.
                try { return Convert.ToInt64(o); } catch { }
            }
            return def;
        }
    }
}
