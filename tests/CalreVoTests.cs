/*
 * Integration tests of the launcher's guard and protection paths, plus direct tests of the guard
 * client library. Each test gets the shared Sitio and builds a Lanzador, Pro or free. ConGuardia
 * then enables the guard in the config, pointing it at a port and public key, usually those of a
 * ServidorGuardia. Games start with a click at logical (800, 498), modal boxes are answered
 * through Hilo.Mensaje, and results are read back by reflection from the form's instances, status
 * text and toast. The library tests cover session start, heartbeats, notices and end, token
 * signatures, TLS certificate pinning, signature checks, memory pattern parsing and process
 * scanning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using BelriNor;
using CalreVo.Cliente;
using Xunit;

namespace BelriNor.Tests
{
    [Collection("sitio")]
    public class CalreVoTests
    {
        private readonly Sitio sitio;
        public CalreVoTests(Sitio s) { sitio = s; }

        /// <summary>
        /// Clears notesShow and the missing requirements list, then enables guard2 with the given
        /// host, port and key and an empty block list. The changes are made on the object Cfg
        /// returns.
        /// </summary>
        private static Lanzador ConGuardia(int puerto, string pub, bool pro)
        {
            var l = pro ? ProTests.Pro() : new Lanzador();
            l.Set("notesShow", null);
            l.Set("missing", new List<Requirement>());
            LauncherConfig c = l.Cfg;
            c.guard2 = true; c.guard2Host = "localhost"; c.guard2Port = puerto; c.guard2Pub = pub;
            c.guardBlock = new List<string>();
            return l;
        }

        // Un programa vetado en marcha: una copia de sleep llamada "trampa"
        private static Process Trampa()
        {
            // Copies the system sleep binary to a file named trampa if it isn't already there, and
            // runs it for 120 s; the caller must kill it.
            string f = Path.Combine(Path.GetTempPath(), "belrinor-trampa", "trampa");
            if (!File.Exists(f)) { Directory.CreateDirectory(Path.GetDirectoryName(f)); File.Copy("/bin/sleep", f); Sitio.Ejecutar("chmod", "+x " + f); }
            return Process.Start(new ProcessStartInfo(f, "120") { UseShellExecute = false });
        }

        // Con la sesión aceptada, JUGAR pasa por el splash y arranca el juego
        private static Instance Jugar(Lanzador l)
        {
            // Clicks the play area. The splash must appear, then the test waits up to 30 s for
            // exactly one running instance and reports both status lines on failure.
            l.Click(800, 498);
            Assert.NotNull(Hilo.Dialogo("GuardSplash"));
            Assert.True(Hilo.Until(() => l.Get<List<Instance>>("instances").Count == 1, 30000), l.Estado + " / " + l.Get<string>("stSub"));
            return l.Get<List<Instance>>("instances")[0];
        }

        // Sin CalreVo y con Pro, un archivo protegido cambiado se repara antes de jugar
        [Fact]
        public void LaProteccionReparaAntesDeJugar()
        {
            using (var l = ProTests.Pro())
            {
                l.Set("missing", new List<Requirement>());
                // Alters a protected file so the launcher has exactly one file to repair before
                // the game starts.
                File.WriteAllText(l.File("Data/Item.bmd"), "trucado");
                l.Click(800, 498);
                Assert.True(Hilo.Until(() => l.Get<List<Instance>>("instances").Count == 1));
                Assert.Equal("Protección: se reparó 1 archivo modificado", l.Get<string>("toastText"));
                // The repaired file must match the site's copy, compared by MD5.
                Assert.Equal(Util.Md5File(sitio.Archivo("client/Data/Item.bmd")), Util.Md5File(l.File("Data/Item.bmd")));
            }
        }

        // El servidor de protección (sustituto) rechaza la licencia y no se juega
        [Fact]
        public void SinLicenciaCalreVoNoDejaJugar()
        {
            // Port 18500 is Sitio's protection server; there is no public key and the licence is
            // free.
            using (var l = ConGuardia(18500, null, false))
            {
                File.WriteAllText(l.File("Data/Item.bmd"), "trucado");
                // ClickModal because the rejection shows a message box that would block a waited
                // call.
                l.ClickModal(800, 498);
                Assert.NotNull(Hilo.Dialogo("GuardSplash"));
                Assert.StartsWith("La protección CalreVo de este servidor no está activa.", Hilo.Mensaje(DialogResult.OK));
                Assert.Equal("CalreVo bloqueó el juego", l.Estado);
                Assert.Empty(l.Get<List<Instance>>("instances"));
                Assert.Equal(Util.Md5File(sitio.Archivo("client/Data/Item.bmd")), Util.Md5File(l.File("Data/Item.bmd")));   // ya reparado
            }
        }

        // Sesión abierta, el juego arranca, latidos con mensajes del servidor y un programa vetado lo cierra
        [Fact]
        public void MientrasSeJuegaCalreVoVigila()
        {
            using (var g = new ServidorGuardia())
            using (var l = ConGuardia(g.Puerto, g.Pub, true))
            {
                Instance juego = Jugar(l);
                // The first request the server receives must be the session start.
                Assert.Equal("inicio", g.Ops()[0]);
                // Setting Mensaje makes a later heartbeat carry a notice, which the launcher shows
                // as an AvisoGuard form within 20 s.
                g.Mensaje = "Evento en 5 minutos";
                Form aviso = Hilo.Dialogo("AvisoGuard", 20000);
                Assert.NotNull(aviso);
                Assert.Contains("hb", g.Ops());
                Assert.Equal("Aviso de BelriNor MU", l.Hilo(() => aviso.Controls.OfType<Label>().Last().Text));
                using (Process t = Trampa())
                {
                    // The banned name is added after the game is running. Setting nextGuard to the
                    // past and calling GuardTick directly forces an immediate check instead of
                    // waiting for its schedule.
                    l.Cfg.guardBlock.Add("trampa.exe");
                    l.Set("nextGuard", DateTime.MinValue);
                    l.Call("GuardTick");
                    // The message names the process with .exe even though the running binary has
                    // no extension.
                    Assert.StartsWith("CalreVo ha cerrado el juego porque se abrió un programa no permitido:\n\ntrampa.exe", Hilo.Mensaje(DialogResult.OK));
                    Assert.True(juego.p.WaitForExit(5000));
                    t.Kill();
                }
            }
        }

        // "expulsar" en un latido cierra el juego con su mensaje
        [Fact]
        public void ElServidorPuedeExpulsar()
        {
            using (var g = new ServidorGuardia())
            using (var l = ConGuardia(g.Puerto, g.Pub, true))
            {
                Instance juego = Jugar(l);
                // The next heartbeat reply tells the launcher to expel the session.
                g.Accion = "expulsar";
                Assert.StartsWith("CalreVo ha cerrado el juego: el servidor ha expulsado esta sesión.", Hilo.Mensaje(DialogResult.OK, 20000));
                Assert.True(juego.p.WaitForExit(5000));
                // After closing the game, the launcher reports the session end to the server.
                Assert.True(Sitio.Esperar(() => g.Ops().Contains("fin")));
            }
        }

        // Un programa vetado abierto impide jugar, con su nombre
        [Fact]
        public void UnProgramaVetadoImpideJugar()
        {
            using (var g = new ServidorGuardia())
            using (var l = ConGuardia(g.Puerto, g.Pub, true))
            {
                using (Process t = Trampa())
                {
                    // A wildcard pattern; the match is reported by process name as trampa.exe.
                    l.Cfg.guardBlock.Add("tramp*");
                    l.ClickModal(800, 498);
                    Assert.StartsWith("CalreVo ha encontrado un programa no permitido abierto:\n\ntrampa.exe", Hilo.Mensaje(DialogResult.OK, 20000));
                    Assert.Empty(l.Get<List<Instance>>("instances"));
                    t.Kill();
                }
            }
        }

        // Cerrar el launcher pregunta y cierra también el juego
        [Fact]
        public void CerrarElLauncherCierraElJuego()
        {
            using (var g = new ServidorGuardia())
            using (var l = ConGuardia(g.Puerto, g.Pub, true))
            {
                Instance juego = Jugar(l);
                // Posted because closing asks for confirmation in a modal box; answering Yes also
                // closes the game.
                Hilo.Post(() => l.F.Close());
                Assert.StartsWith("CalreVo protege el juego mientras el launcher está abierto.", Hilo.Mensaje(DialogResult.Yes));
                Assert.True(juego.p.WaitForExit(5000));
                Assert.True(Sitio.Esperar(() => g.Ops().Contains("fin")));
            }
        }

        // Los motivos del servidor se explican al jugador
        [Fact]
        public void LosMotivosDeRechazoSeExplican()
        {
            // Calls the private static Guard2Motivo(reason, detail) by reflection. A ban includes
            // the PC id, a modified file names its path, invalid and expired licences share one
            // text, a full server has its own opening, and a null reason says there was no reply.
            Func<string, string, string> m = (motivo, detalle) => (string)typeof(LauncherForm)
                .GetMethod("Guard2Motivo", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, new object[] { motivo, detalle });
            Assert.Contains("ID de equipo: " + Guard.PcId(), m("baneado", null));
            Assert.Contains("Data/Item.bmd", m("archivo_modificado", "Data/Item.bmd"));
            Assert.Equal(m("licencia_invalida", null), m("licencia_caducada", null));
            Assert.StartsWith("El servidor está lleno", m("cupo_lleno", null));
            Assert.Contains("(sin respuesta)", m(null, null));
        }

        // El cliente de la librería contra un servidor que acepta
        [Fact]
        public void GuardClienteAbreLateYCierraLaSesion()
        {
            using (var g = new ServidorGuardia())
            {
                string dir = Path.Combine(Path.GetTempPath(), "calrevo-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "Main.exe"), "juego");
                // The client hashes each listed file under dir; a missing file is sent with an
                // empty hash, as asserted below.
                var c = new GuardCliente("localhost", g.Puerto, dir, new[] { "Main.exe", "Falta.dll" }, null, null, g.Pub);
                ResultadoInicio r = c.Iniciar("LIC", "12");
                Assert.True(r.Ok);
                Assert.Equal("sesion-1", r.Token);
                Assert.Equal(2, c.MaxVentanas);
                Assert.Equal(new[] { "trampa*" }, c.HacksProcesos);
                var hashes = (Dictionary<string, object>)g.Recibidos[0]["hashes"];
                Assert.Equal(Integridad.HashArchivo(Path.Combine(dir, "Main.exe")), hashes["Main.exe"]);
                Assert.Equal("", hashes["Falta.dll"]);
                // A heartbeat returns the server's action, 'ok' by default. TomarAviso hands over
                // a pending notice once and returns null afterwards.
                Assert.Equal("ok", c.Latido());
                g.Mensaje = "Hola";
                Assert.Equal("ok", c.Latido());
                Assert.Equal("Hola", c.TomarAviso());
                Assert.Null(c.TomarAviso());
                g.Accion = "expulsar";
                Assert.Equal("expulsar", c.Latido());
                // After Fin the session is inactive and the server's last op is fin; a further
                // heartbeat reports error:sin_sesion.
                c.Fin();
                Assert.False(c.Activa);
                Assert.Equal("fin", g.Ops().Last());
                Assert.Equal("error:sin_sesion", c.Latido());
                Directory.Delete(dir, true);
            }
        }

        // Un token mal firmado: servidor no confiable
        [Fact]
        public void UnTokenMalFirmadoNoEsDeConfianza()
        {
            using (var g = new ServidorGuardia { TokenMalFirmado = true })
            {
                // The server signs the token with a key that doesn't match g.Pub, so Iniciar fails
                // with servidor_no_confiable.
                ResultadoInicio r = new GuardCliente("localhost", g.Puerto, Path.GetTempPath(), new string[0], null, null, g.Pub).Iniciar("LIC", "12");
                Assert.False(r.Ok);
                Assert.Equal("servidor_no_confiable", r.Motivo);
            }
        }

        // La conexión TLS solo pasa con el certificado fijado por su huella
        [Fact]
        public void ConexionConCertificadoFijado()
        {
            string dir = Path.Combine(Path.GetTempPath(), "calrevo-tls-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // A self-signed CN=localhost certificate valid for two days, then packed with legacy
            // PBE and MAC algorithms into a PFX with password x.
            Sitio.Ejecutar("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -keyout " + dir + "/k.pem -out " + dir + "/c.pem");
            Sitio.Ejecutar("openssl", "pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:x -inkey " + dir + "/k.pem -in " + dir + "/c.pem -out " + dir + "/c.pfx");
            var cert = new X509Certificate2(dir + "/c.pfx", "x");
            using (var g = new ServidorGuardia(cert))
            {
                // Pinning to the lowercase SHA-1 thumbprint connects and a heartbeat gets ok; a
                // thumbprint of forty 'A's makes the constructor throw.
                using (var c = new Conexion("localhost", g.Puerto, true, cert.Thumbprint.ToLowerInvariant()))
                    Assert.Equal(true, c.Enviar(new Dictionary<string, object> { { "op", "hb" } })["ok"]);
                Assert.ThrowsAny<Exception>(() => new Conexion("localhost", g.Puerto, true, new string('A', 40)));
            }
            // Conexión rechazada: cada intento cierra su socket
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            // Counts this process's open descriptors through /proc/self/fd before 40 connection
            // attempts to a port that was just released.
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port, antes = Directory.GetFiles("/proc/self/fd").Length;
            libre.Stop();
            for (int i = 0; i < 40; i++) Assert.ThrowsAny<Exception>(() => new Conexion("localhost", puerto));
            // Fewer than 10 new descriptors after 40 failures shows that failed attempts don't
            // leave sockets open; the slack allows for descriptors opened elsewhere.
            Assert.True(Directory.GetFiles("/proc/self/fd").Length - antes < 10);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void FirmaServidorVerifica()
        {
            using (var g = new ServidorGuardia())
            {
                // A valid signature passes. Changed text, a null signature or a non-base64
                // signature fail, and with a null public key verification passes whatever the
                // signature.
                Assert.True(FirmaServidor.Verificar(g.Pub, "texto", g.Firmar("texto")));
                Assert.False(FirmaServidor.Verificar(g.Pub, "texto cambiado", g.Firmar("texto")));
                Assert.False(FirmaServidor.Verificar(g.Pub, "texto", null));
                Assert.False(FirmaServidor.Verificar(g.Pub, "texto", "no es base64"));
                Assert.True(FirmaServidor.Verificar(null, "texto", null));                 // sin clave embebida
            }
        }

        [Fact]
        public void MemoriaParseLeeLosPatrones()
        {
            // Patterns are hex bytes, with or without spaces, where ?? is a wildcard stored as 0
            // with mask false, plus an optional hex address. The process name loses its .exe, and
            // a name containing * gives a null Proceso. Rejected patterns: fewer than 4 bytes, a
            // leading wildcard without an address, a non-hex digit, and an odd digit count.
            Memoria.Firma f = Memoria.Parse("trampa.exe", "8B 45 ?? 90", "0x401000");
            Assert.Equal(new byte[] { 0x8B, 0x45, 0, 0x90 }, f.Bytes);
            Assert.Equal(new[] { true, true, false, true }, f.Mask);
            Assert.Equal(0x401000, f.Direccion);
            Assert.Equal("trampa", f.Proceso);
            Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }, Memoria.Parse("x*", "DEADBEEF").Bytes);
            Assert.Null(Memoria.Parse("x*", "DEADBEEF").Proceso);
            Assert.Null(Memoria.Parse("x", "8B 45 90"));                                   // menos de 4 bytes
            Assert.Null(Memoria.Parse("x", "?? 45 90 90"));                                // sin dirección, el primero fijo
            Assert.Null(Memoria.Parse("x", "8B 4G 90 90"));
            Assert.Null(Memoria.Parse("x", "ABC"));
        }

        [Fact]
        public void ProcesosSospechososEncuentraLosVetados()
        {
            Process yo = Process.GetCurrentProcess();
            List<string> hits;
            // Names match regardless of case: 'TRAMPA.exe' is found and reported as 'trampa.exe'.
            using (Process t = Trampa()) { hits = Procesos.Sospechosos(new[] { "TRAMPA.exe", yo.ProcessName + ".exe", "nadie.exe" }, null); t.Kill(); }
            Assert.Contains("trampa.exe", hits);
            // Only checked when a single process has the test runner's name, since another copy
            // would be a genuine hit.
            if (Process.GetProcessesByName(yo.ProcessName).Length == 1) Assert.DoesNotContain(yo.ProcessName + ".exe", hits);   // el propio no cuenta
            Assert.DoesNotContain("nadie.exe", hits);
        }
    }
}
