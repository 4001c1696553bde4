/*
 * Tests for the launcher's Pro features, run against the shared Sitio fixture. Most tests build a
 * Lanzador with Pro(). They drive it by reading, setting and calling its members by name, by
 * clicking fixed window coordinates, and through the Hilo helpers, which run code on the UI thread
 * or wait for a condition. ConArchivo temporarily replaces a file in the fixture's folder so that
 * a fetch sees different data (notices, connector answers), then puts the original state back.
 * Assertions read internal fields and compare toast and balloon texts exactly, so any wording
 * change in the launcher breaks them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BelriNor;
using Xunit;

namespace BelriNor.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection share one Sitio instance and run one at a time, which
    /// matters because ConArchivo and the log deletions change shared files.
    /// </summary>
    [Collection("sitio")]
    public class ProTests
    {
        private readonly Sitio sitio;
        /// <summary>
        /// xUnit injects the collection fixture; it is never null here.
        /// </summary>
        public ProTests(Sitio s) { sitio = s; }

        /// <summary>
        /// Current UTC time in Unix seconds, the same scale used by notice ids, until, maintEnd and
        /// the voted timestamps below.
        /// </summary>
        private static long Ahora { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; } }

        // Con la licencia Pro (la pone la prueba: el servicio de licencias siempre rechaza)
        internal static Lanzador Pro()
        {
            var l = new Lanzador();
            l.Set("notesShow", null);
            // Pro is granted locally by applying a LicenseInfo, so these tests do not depend on
            // the license service's answer.
            l.Call("ApplyLicense", new LicenseInfo { IsPro = true });
            return l;
        }

        /// <summary>
        /// Reads a public instance field by name; GetField without binding flags finds only public
        /// fields, and an unknown name makes GetValue throw a NullReferenceException.
        /// </summary>
        private static object F(object o, string campo) { return o.GetType().GetField(campo).GetValue(o); }

        /// <summary>
        /// Runs a test with a fixture file holding the given content, then restores it even if the
        /// test throws. A file that did not exist is deleted again; an existing file, even an empty
        /// one, gets its old text back. Nested calls restore in reverse order.
        /// </summary>
        private void ConArchivo(string rel, string contenido, Action prueba)
        {
            string f = sitio.Archivo(rel);
            string antes = File.Exists(f) ? File.ReadAllText(f) : null;
            File.WriteAllText(f, contenido);
            try { prueba(); }
            finally { if (antes == null) File.Delete(f); else File.WriteAllText(f, antes); }
        }

        // El servicio de licencias rechaza y el launcher queda gratuito, sin paneles Pro
        [Fact]
        public void SinLicenciaElLauncherEsGratuito()
        {
            // With the license service rejecting, Check returns null for the demo key.
            Assert.Null(License.Check("BELRINOR-SERVIDOR-DEMO", License.Host(Sitio.Web)));
            // Removed first so the final assertion proves that a free launcher sends no
            // statistics.
            File.Delete(sitio.Archivo("estadisticas.log"));
            using (var l = new Lanzador())
            {
                l.Set("notesShow", null);
                Assert.Null(l.Get<LicenseInfo>("lic"));
                var zonas = l.Zonas();
                // This rectangle is the bell's hit zone, which only the Pro layout adds.
                Assert.DoesNotContain(zonas, z => z.r == new Rectangle(834, 20, 32, 32));   // sin campana
                // None of the four Pro panels or features may be active.
                Assert.False(l.Get<bool>("HasServerPanel") || l.Get<bool>("HasFollow") || l.Get<bool>("HasAcc") || l.Get<bool>("HasVotes"));
                Assert.False(File.Exists(sitio.Archivo("estadisticas.log")));
            }
        }

        // Avisos en vivo desde aviso.json: el más nuevo se enseña y se avisa una vez; sin aviso (404) no queda nada
        [Fact]
        public void LosAvisosEnVivoSeLeenDeLaWeb()
        {
            long t = Ahora;
            // Two notices, both valid for ten more minutes; ids are timestamps, so the one at t-30
            // is the newest.
            string aviso = "{\"list\":[{\"id\":" + (t - 60) + ",\"text\":\"Reinicio a las 22:00\",\"until\":" + (t + 600) + "},"
                + "{\"id\":" + (t - 30) + ",\"text\":\"Doble drop este finde\",\"until\":" + (t + 600) + "}]}";
            using (var l = Pro())
            {
                ConArchivo("aviso.json", aviso, () =>
                {
                    l.Call("FetchNotice");
                    // FetchNotice completes in the background, so the test waits for live to be
                    // set.
                    Assert.True(Hilo.Until(() => l.Get<LiveNotice>("live") != null));
                    Assert.Equal("Doble drop este finde", l.Get<string>("noticeText"));
                    // The balloon counts every new notice (2 here) and quotes only the newest.
                    Assert.Equal("2 avisos nuevos. Doble drop este finde", Hilo.Globo());
                    // The newest id (t-30) is saved as lastNotice, which is how a notice counts as
                    // seen.
                    Assert.Equal(t - 30, Store.LoadPrefs(l.Get<string>("dataDir")).lastNotice);
                    var items = ((System.Collections.IEnumerable)l.Call("BellItems")).Cast<object>().Select(i => (string)F(i, "tag")).ToList();
                    // The bell lists both notices before a PARCHE entry.
                    Assert.Equal(new[] { "AVISO", "AVISO", "PARCHE" }, items);
                    // Clearing noticeText and applying the same notice again checks that an
                    // already seen id is not shown twice.
                    l.Set("noticeText", null);
                    l.Call("ApplyNotice", l.Get<LiveNotice>("live"));
                    Assert.Null(l.Get<string>("noticeText"));                                  // ya visto: no se repite
                });
                // ConArchivo has put aviso.json back to its earlier state by now, so this fetch
                // gets no notice and live must go back to null.
                l.Call("FetchNotice");
                Assert.True(Hilo.Until(() => l.Get<LiveNotice>("live") == null));
            }
        }

        // Mantenimiento: el botón pasa a MANTENIMIENTO con su cuenta atrás, y al terminar se avisa
        [Fact]
        public void ElMantenimientoBloqueaJugarHastaQueTermina()
        {
            using (var l = Pro())
            {
                // Maintenance ends one hour from now, so the countdown is running.
                l.Call("ApplyNotice", new LiveNotice { maint = true, maintText = "Nuevo mapa", maintEnd = Ahora + 3600 });
                Assert.True(l.Get<bool>("Maint"));
                Assert.StartsWith("vuelve en ", (string)l.Call("MaintLeft"));
                Assert.Equal("Servidor en mantenimiento: Nuevo mapa", Hilo.Globo());
                Assert.Equal("MANTENIMIENTO", F(((System.Collections.IList)l.Call("BellItems"))[0], "tag"));
                // This is the play button's position; during maintenance clicking it must start no
                // instance.
                l.Click(800, 498);
                Assert.Empty(l.Get<List<Instance>>("instances"));
                // Leaving maintenance produces the "finished" toast.
                l.Call("ApplyNotice", new LiveNotice { maint = false });
                Assert.Equal("El mantenimiento ha terminado: ya puedes jugar", l.Get<string>("toastText"));
            }
        }

        // Caducidad (until, o media hora sin él) y orden: el más nuevo primero
        [Fact]
        public void LosAvisosCaducanYSeOrdenan()
        {
            long t = Ahora;
            using (var l = Pro())
            {
                // Four notices cover each expiry rule. An until in the past drops one. With no
                // until, a notice lives 30 minutes, so the 31-minute-old one is dropped and the
                // 10-second-old one stays. The one with a future until stays.
                l.Call("ApplyNotice", new LiveNotice { list = new List<NoticeItem> {
                    new NoticeItem { id = t - 100, text = "viejo pero vigente", until = t + 100 },
                    new NoticeItem { id = t - 50, text = "caducado", until = t - 1 },
                    new NoticeItem { id = t - 31 * 60, text = "sin until, de hace 31 min" },
                    new NoticeItem { id = t - 10, text = "nuevo sin until" } } });
                var textos = ((System.Collections.IEnumerable)l.Call("ActiveNotices")).Cast<NoticeItem>().Select(n => n.text);
                // Newest first by id: t-10 sorts before t-100.
                Assert.Equal(new[] { "nuevo sin until", "viejo pero vigente" }, textos);
            }
        }

        // Los textos de mantenimiento solo cuentan en su estado
        [Fact]
        public void LosTextosDeMantenimientoSeFiltran()
        {
            long t = Ahora;
            // One notice reads as maintenance, the other as maintenance finished; both are still
            // valid.
            var lista = new List<NoticeItem> {
                new NoticeItem { id = t - 20, text = "Servidor en mantenimiento hasta las 20:00", until = t + 600 },
                new NoticeItem { id = t - 10, text = "Mantenimiento terminado, ¡a jugar!", until = t + 600 } };
            using (var l = Pro())
            {
                // Outside maintenance, only the "finished" text stays active, and the bell's first
                // tag reads SERVIDOR ABIERTO.
                l.Call("ApplyNotice", new LiveNotice { list = lista });
                Assert.Equal("Mantenimiento terminado, ¡a jugar!", ((System.Collections.IEnumerable)l.Call("ActiveNotices")).Cast<NoticeItem>().Single().text);
                Assert.Equal("SERVIDOR ABIERTO", F(((System.Collections.IList)l.Call("BellItems"))[0], "tag"));
                // With maint set, the filter flips and only the maintenance text stays.
                l.Call("ApplyNotice", new LiveNotice { maint = true, list = lista });
                Assert.Equal("Servidor en mantenimiento hasta las 20:00", ((System.Collections.IEnumerable)l.Call("ActiveNotices")).Cast<NoticeItem>().Single().text);
            }
        }

        // La pestaña SERVIDOR con los datos del conector; un conector viejo lo dice
        [Fact]
        public void ElPanelDelServidorLeeElConector()
        {
            using (var l = Pro())
            {
                // The click is at the SERVIDOR tab; the data arrives asynchronously, hence the
                // wait below.
                l.Click(752, 84);                                                      // SERVIDOR
                Assert.Equal("srv", l.Get<string>("sideTab"));
                Assert.True(Hilo.Until(() => l.Get<object>("srv") != null));
                object srv = l.Get<object>("srv");
                // 184 players online, the guild and three top entries come from the fixture's
                // connector files.
                Assert.Equal(184, (int)srv.GetType().GetField("online").GetValue(srv));
                Assert.Equal("Dragones", srv.GetType().GetField("guild").GetValue(srv));
                Assert.Equal(3, ((System.Collections.ICollection)srv.GetType().GetField("top").GetValue(srv)).Count);
                // srv is cleared first; the check that follows waits on srvErr.
                l.Set("srv", null);
                // The connector answers an empty server.json and reports version 2 in info.json,
                // and the launcher must ask for an update to v3. The inner file is restored first.
                ConArchivo("conector/server.json", "{}", () => ConArchivo("conector/info.json", "{\"connector\":2}", () =>
                {
                    l.Call("FetchServer");
                    Assert.True(Hilo.Until(() => l.Get<string>("srvErr") != null));
                    Assert.Contains("actualizar su conector (v2 → v3)", l.Get<string>("srvErr"));
                }));
            }
        }

        /// <summary>
        /// Follows a character through the add dialog. The "+ Seguir personaje" row moves down 58
        /// px for each name already followed: y is 127 with none and 185 with one. The name is
        /// typed and the accept button pressed on the UI thread. The last wait does not check
        /// whether the dialog actually closed.
        /// </summary>
        private static void Seguir(Lanzador l, string nombre)
        {
            l.ClickModal(790, 127 + 58 * l.Get<Prefs>("prefs").follow.Count);             // + Seguir personaje
            Form d = Hilo.Dialogo("Form");
            Hilo.Run(() => { d.Controls.OfType<TextBox>().First().Text = nombre; ((Button)d.AcceptButton).PerformClick(); });
            Hilo.Until(() => !d.Visible);
        }

        // Seguir personajes (el conector dice nivel y resets; 404 si no existe) y avisar al subir de nivel
        [Fact]
        public void SeSiguenPersonajesYSeAvisaAlSubir()
        {
            using (var l = Pro())
            {
                // PERSONAJE tab.
                l.Click(825, 84);                                                      // PERSONAJE
                Seguir(l, "kratos");
                // "Nadie" is not in the connector data, so its entry gets an error rather than a
                // level.
                Seguir(l, "Nadie");
                var chars = l.Get<System.Collections.IDictionary>("chars");
                // Both lookups finish in the background, so the test waits until two entries
                // exist.
                Assert.True(Hilo.Until(() => chars.Count == 2));
                Assert.Equal(388, (int)F(chars["kratos"], "level"));
                Assert.Equal("No existe ese personaje", F(chars["Nadie"], "err"));
                string pj = sitio.Archivo("conector/personajes.json");
                // The edit relies on the fixture text containing exactly "\"level\": 388".
                // Otherwise Replace changes nothing and the wait for 401 times out.
                ConArchivo("conector/personajes.json", File.ReadAllText(pj).Replace("\"level\": 388", "\"level\": 401"), () =>
                {
                    l.Call("FetchChars");
                    Assert.True(Hilo.Until(() => (int)F(chars["kratos"], "level") == 401));
                    // Going from 388 to 401 crosses 400, which triggers the level-up toast.
                    Assert.Equal("¡Nivel 400!  Kratos ha llegado a nivel 401.", l.Get<string>("toastText"));
                });
                // The follow list is saved in the order names were added, including the one that
                // does not exist.
                Assert.Equal(new[] { "kratos", "Nadie" }, Store.LoadPrefs(l.Get<string>("dataDir")).follow);
            }
        }

        // El nombre a seguir se comprueba, y no se siguen más de 3
        [Fact]
        public void ElNombreASeguirSeComprueba()
        {
            using (var l = Pro())
            {
                l.Click(825, 84);
                // A space and a "!" make the name invalid; nothing is added.
                Seguir(l, "no vale!");
                Assert.Equal("Nombre no válido", l.Get<string>("toastText"));
                Assert.Empty(l.Get<Prefs>("prefs").follow);
                // Filling the list straight to 3 makes the next add hit the limit without going
                // through the dialog.
                l.Get<Prefs>("prefs").follow.AddRange(new[] { "a", "b", "c" });
                l.Call("FollowAdd");
                Assert.Equal("Puedes seguir hasta 3 personajes", l.Get<string>("toastText"));
            }
        }

        // Votar desde la estrella del raíl abre la página y empieza la cuenta atrás
        [Fact]
        public void VotarAbreLaPaginaYCuentaAtras()
        {
            using (var l = Pro())
            {
                // The vote star's zone is looked up by its label, not by coordinates.
                Rectangle r = l.Zona("Votar por el servidor");
                // Both vote sites start ready.
                Assert.Equal(2, (int)l.Call("VotesReady"));
                l.Click(r.X + 5, r.Y + 5);
                ContextMenuStrip menu = null;
                // The site menu is not reachable from the launcher, so the test looks for a
                // visible ContextMenuStrip through Menus().
                Hilo.Until(() => (menu = Menus().FirstOrDefault(m => m.Visible)) != null);
                ToolStripItem item = l.Hilo(() => menu.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith("TopMU")));
                // Abierto captures the URL that the click opens; the TopMU entry maps to
                // votar/topmu.
                Assert.Equal(Sitio.Web + "votar/topmu", LanzadorTests.Abierto(() => Hilo.Run(() => item.PerformClick())));
                Hilo.Run(() => menu.Close());
                Assert.True(Hilo.Until(() => menu.IsDisposed));                        // cerrado, se libera
                // The cooldown is 12 hours; the lower bound allows up to 5 seconds to pass during
                // the test.
                Assert.InRange((long)l.Call("VoteLeft", l.Cfg.votes[0]), 12 * 3600 - 5, 12 * 3600);
                Assert.Equal(1, (int)l.Call("VotesReady"));
            }
        }

        /// <summary>
        /// Reads WinForms' non-public static "toolstrips" list of weak references by reflection.
        /// Strips already collected have a null Target and are dropped by OfType. ToList takes a
        /// snapshot.
        /// </summary>
        private static IEnumerable<ContextMenuStrip> Menus()
        {
            var refs = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            return refs.Select(w => w.Target).OfType<ContextMenuStrip>().ToList();
        }

        // Cuando vuelve a poderse votar se avisa una sola vez
        [Fact]
        public void SeAvisaUnaVezCuandoSePuedeVolverAVotar()
        {
            using (var l = Pro())
            {
                Prefs p = l.Get<Prefs>("prefs");
                // The 12-hour cooldown ends in 60 s, so TopMU is not ready yet: no toast, and only
                // the other site counts as ready.
                p.voted["TopMU"] = Ahora - 12 * 3600 + 60;
                l.Call("CheckVotes");
                Assert.Null(l.Get<string>("toastText"));
                Assert.Equal(1, (int)l.Call("VotesReady"));
                // One second past the cooldown, TopMU is ready and the toast fires.
                p.voted["TopMU"] = Ahora - 12 * 3600 - 1;
                l.Call("CheckVotes");
                Assert.Equal("Ya puedes votar  Vuelve a votar en TopMU desde el launcher.", l.Get<string>("toastText"));
                // A third check after clearing the toast shows that the notice is given once.
                l.Set("toastText", null);
                l.Call("CheckVotes");
                Assert.Null(l.Get<string>("toastText"));
            }
        }

        // La campana de un evento avisa 5 minutos antes, una vez
        [Fact]
        public void LaCampanaDeUnEventoAvisaAntes()
        {
            using (var l = Pro())
            {
                // The event list loads asynchronously; the fixture has four events.
                Assert.True(Hilo.Until(() => l.Get<System.Collections.ICollection>("events").Count == 4));
                l.Set("sideTab", "ev");
                // In the events tab, the bell button is the 20×18 zone to the right of x=640.
                Rectangle b = l.Zonas().First(z => z.r.Width == 20 && z.r.Height == 18 && z.r.X > 640).r;
                l.Click(b.X + 5, b.Y + 5);
                // Clicking it stores exactly one event id.
                string id = l.Get<Prefs>("prefs").bells.Single();
                Assert.StartsWith("Te avisaré 5 minutos antes de ", l.Get<string>("toastText"));
                var ev = l.Get<System.Collections.IList>("events").Cast<object>().First(e => (string)F(e, "id") == id);
                // Setting left0 to 120 s, measured from the current clock reading, puts the event
                // 2 minutes away, inside the 5-minute window.
                ev.GetType().GetField("left0").SetValue(ev, 120.0);
                ev.GetType().GetField("at").SetValue(ev, l.Get<System.Diagnostics.Stopwatch>("clock").ElapsedMilliseconds);
                l.Call("CheckBells");
                Assert.Equal("⚔ " + F(ev, "name") + "  Empieza en 2 minutos.", l.Get<string>("toastText"));
                l.Set("toastText", null);
                // Checking again gives no second toast for the same bell.
                l.Call("CheckBells");
                Assert.Null(l.Get<string>("toastText"));
            }
        }

        // Tras actualizar, las cifras van a statsUrl
        [Fact]
        public void LasEstadisticasSeEnvian()
        {
            // Removed so that the wait below detects a fresh upload.
            File.Delete(sitio.Archivo("estadisticas.log"));
            using (var l = Pro())
            {
                // Changing a game file gives Start something to update.
                File.WriteAllText(l.File("Data/Item.bmd"), "cambiado");
                l.Call("Start", false);
                Assert.True(Sitio.Esperar(() => File.Exists(sitio.Archivo("estadisticas.log"))));
                // Only the last logged line is checked, parsed as a JSON object.
                var d = Util.Json().DeserializeObject(File.ReadAllLines(sitio.Archivo("estadisticas.log")).Last()) as Dictionary<string, object>;
                Assert.Equal("BELRINOR-SERVIDOR-DEMO", d["key"]);
                Assert.Equal("localhost", d["host"]);
                Assert.Equal(12, d["cv"]);
                Assert.Equal(1, d["n"]);
            }
        }

        // El fondo animado (GIF), el personaje y la intro
        [Fact]
        public void ElFondoAnimadoElPersonajeYLaIntro()
        {
            using (var l = Pro())
            {
                // The background video and the character image load asynchronously.
                Assert.True(Hilo.Until(() => l.Get<BgVideo>("video") != null && l.Get<Image>("character") != null));
                Assert.True(l.Get<bool>("VideoOn"));
                BgVideo v = l.Get<BgVideo>("video");
                Assert.True(Hilo.Until(() => v.play), "sin reproducir");
                var cuadros = new HashSet<int>();
                // Reads Frame on the UI thread repeatedly and records the private shown index, for
                // up to 5000 ms, until more than two distinct frames are seen, which proves the
                // GIF advances.
                Sitio.Esperar(() => { Hilo.Run(() => { var x = v.Frame; }); cuadros.Add((int)typeof(BgVideo).GetField("shown", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(v)); return cuadros.Count > 2; }, 5000);
                Assert.True(cuadros.Count > 2, string.Join(",", cuadros));
                // A refresh forces a paint, which is what fills charCache.
                Hilo.Run(() => l.F.Refresh());
                Assert.NotNull(l.Get<Bitmap>("charCache"));
                // A non-negative introStart means the intro has started.
                Assert.True(l.Get<long>("introStart") >= 0);
            }
        }
    }
}
