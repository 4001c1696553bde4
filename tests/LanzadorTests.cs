/*
 * Checks the launcher window built from the site's settings: title, size and colours, plus the
 * rail, news and events panels. It also covers the shortcut chip, the tray notice and the options
 * dialog. Tests click coordinates or named zones and read or change launcher state by member name
 * through Get, Set and Call. Three internal helpers support them. Campo reads a form's private
 * field, and Centro finds a zone's middle. Abierto captures the URL handed to the browser by
 * putting a fake xdg-open first on PATH.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BelriNor;
using Microsoft.Win32;
using Xunit;

namespace BelriNor.Tests
{
    [Collection("sitio")]
    public class LanzadorTests
    {
        private readonly Sitio sitio;
        public LanzadorTests(Sitio s) { sitio = s; }

        // La ventana con el nombre, los colores, el fondo, el raíl, las noticias, el panel y JUGAR
        [Fact]
        public void ArrancaConLosDatosDeLaWeb()
        {
            using (var l = new Lanzador())
            {
                Assert.Equal("BelriNor MU", l.Hilo(() => l.F.Text));
                float s = l.Get<float>("S");
                // The client size is 960×580 scaled by S and truncated. With S = 1.25 that gives
                // 1200×725.
                Assert.Equal(new Size((int)(960 * s), (int)(580 * s)), l.Hilo(() => l.F.ClientSize));
                // Compared with ToArgb because Color equality also weighs how the colour was
                // created, not only its value.
                Assert.Equal(ColorTranslator.FromHtml("#E8A93A").ToArgb(), l.Get<Color>("accent").ToArgb());
                // The background image and the four news items arrive after the window opens, so
                // they are polled.
                Assert.True(Hilo.Until(() => l.Get<Image>("bg") != null && l.Get<List<News>>("news").Count == 4));
                Assert.Equal("El cliente está al día.", l.Estado);
                l.Set("notesShow", null);
                var zonas = l.Zonas();
                // The play zone spans x 698–928 and y 456–540, so the point 800,498 clicked
                // elsewhere to play lies inside it.
                Assert.Contains(zonas, z => z.r == new Rectangle(698, 456, 230, 84));         // JUGAR
                Assert.Contains(zonas, z => z.tip == "Opciones del juego");
                l.Click(928, 36);                                                              // cerrar
                Assert.True(Hilo.Until(() => l.F.IsDisposed || !l.F.Visible));
            }
        }

        // Sin la web: valores por defecto y el error
        [Fact]
        public void SinLaWebQuedaEnError()
        {
            // The URL points at a port with no site, so loading fails, the defaults stay and state
            // reads Error.
            using (var l = new Lanzador(true, "http://localhost:18499/"))
            {
                Assert.Equal("Mu Online", l.Cfg.name);
                Assert.Equal("Error", l.Get<object>("state").ToString());
            }
        }

        // El raíl, en el orden de cfg.rail, un enlace por nombre, y cada uno abre su URL
        [Fact]
        public void ElRailAbreLosEnlacesEnSuOrden()
        {
            using (var l = new Lanzador())
            {
                // Each rail item's public tip field is read by reflection. The list is compared in
                // order, so the order set in cfg.rail is checked as well as the names.
                var tips = ((System.Collections.IEnumerable)l.Call("RailItems")).Cast<object>()
                    .Select(i => (string)i.GetType().GetField("tip").GetValue(i)).ToList();
                Assert.Equal(new[] { "Opciones del juego", "Reparar el cliente", "Discord", "Registro", "Web", "Ranking", "YouTube" }, tips);
                l.Set("notesShow", null);
                // Abierto returns what the click sent to the browser, which must be the site base
                // followed by registro.
                Assert.Equal(Sitio.Web + "registro", Abierto(() => l.Click(Centro(l.Zona("Registro")).X, Centro(l.Zona("Registro")).Y)));
            }
        }

        // La noticia destacada con su imagen y los titulares abren su URL
        [Fact]
        public void LasNoticiasAbrenSuEnlace()
        {
            using (var l = new Lanzador())
            {
                l.Set("notesShow", null);
                Assert.True(Hilo.Until(() => l.Get<Image>("newsImg") != null));
                // Waits for newsImg first. The points 200,200 and 200,290 then hit the featured
                // story and a headline.
                Assert.Equal(Sitio.Web + "noticias/temporada-12", Abierto(() => l.Click(200, 200)));
                Assert.Equal(Sitio.Web + "noticias/navidad", Abierto(() => l.Click(200, 290)));
            }
        }

        // La pestaña EVENTOS, con la cuenta atrás y los abiertos primero
        [Fact]
        public void LosEventosCuentanAtrasYLosAbiertosVanPrimero()
        {
            using (var l = new Lanzador())
            {
                Assert.True(Hilo.Until(() => l.Get<System.Collections.ICollection>("events").Count == 4));
                var vistas = ((System.Collections.IEnumerable)l.Call("EventsNow")).Cast<object>().ToList();
                Func<object, string, object> f = (o, n) => o.GetType().GetField(n).GetValue(o);
                // Each event gets a key: 0 when st > 0 (open), otherwise 1, then seconds left. The
                // list must equal its own sort, so (0, 120), (1, 30), (1, 900) passes, but (1, 30)
                // before (0, 120) fails.
                var orden = vistas.Select(v => Tuple.Create((int)f(v, "st") > 0 ? 0 : 1, (double)f(v, "left"))).ToList();
                Assert.Equal(orden.OrderBy(k => k.Item1).ThenBy(k => k.Item2), orden);    // abiertos primero, luego el más cercano
                // Every countdown must lie between 0 and 86400 seconds, one day.
                Assert.All(orden, k => Assert.InRange(k.Item2, 0, 86400));
                // un evento con la entrada abierta (empezó hace 60 s de 300) sube arriba
                var ev = l.Get<System.Collections.IList>("events")[0];             // Blood Castle: cada 2 h, 300 s abierto
                // left0 = 7140 puts the event 60 s into its 7200 s cycle. Since 60 is under 300,
                // its entry is open, so st must be 1 and it must sort first.
                ev.GetType().GetField("left0").SetValue(ev, (double)(7200 - 60));
                var primero = ((System.Collections.IEnumerable)l.Call("EventsNow")).Cast<object>().First();
                Assert.Equal(1, (int)f(primero, "st"));
                Assert.Equal("Entrada abierta", f(primero, "sub"));
            }
        }

        // El chip del acceso directo se ofrece una vez y se recuerda
        [Fact]
        public void ElChipDelAccesoDirectoSePreguntaUnaVez()
        {
            using (var l = new Lanzador())
            {
                l.Set("notesShow", null);
                l.Set("missing", new List<Requirement>());
                // The chip is offered at first. After one click, prefs record shortcutAsked and
                // ChipShown turns false.
                Assert.True((bool)l.Call("ChipShown"));
                l.Click(80, 420);                                   // crear (sin WScript.Shell aquí: avisa)
                Assert.Equal("No se pudo crear el acceso directo", l.Get<string>("toastText"));
                // The question is recorded even though creating the shortcut failed, so the chip
                // doesn't come back.
                Assert.True(Store.LoadPrefs(l.Get<string>("dataDir")).shortcutAsked);
                Assert.False((bool)l.Call("ChipShown"));
            }
        }

        // El aviso de Windows, y al pulsarlo vuelve el launcher
        [Fact]
        public void ElAvisoDeWindowsTraeElLauncher()
        {
            using (var l = new Lanzador())
            {
                // The notice leaves the tray icon visible, which the click below relies on.
                l.Call("NotifyWin", "BelriNor MU", "Hola");
                NotifyIcon tray = l.Get<NotifyIcon>("tray");
                Assert.True(tray.Visible);
                Hilo.Run(() => l.F.WindowState = FormWindowState.Minimized);
                // A click on a NotifyIcon can't be raised through a public member, so its
                // non-public OnClick is invoked by reflection on the UI thread.
                Hilo.Run(() => typeof(NotifyIcon).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(EventArgs) }, null).Invoke(tray, new object[] { EventArgs.Empty }));
                Assert.Equal(FormWindowState.Normal, l.Hilo(() => l.F.WindowState));
            }
        }

        // Opciones abre el diálogo y Guardar conserva los valores para la próxima vez
        [Fact]
        public void LasOpcionesSeGuardan()
        {
            using (var l = new Lanzador())
            {
                l.Set("notesShow", null);
                Rectangle r = l.Zona("Opciones del juego");
                l.ClickModal(r.X + 5, r.Y + 5);
                Form o = Hilo.Dialogo("OptionsForm");
                Assert.NotNull(o);
                Hilo.Run(() =>
                {
                    Campo<CheckBox>(o, "chMotion").Checked = false;
                    Campo<TextBox>(o, "tUser").Text = "jugador1";
                    // The next statement takes the first iniChecks entry through its Item indexer
                    // and unticks the CheckBox in its Value property. The Sombras=0 check below
                    // depends on it.
                    Campo<ComboBox>(o, "cRes").SelectedIndex = 2;
                    ((CheckBox)Campo<object>(o, "iniChecks").GetType().GetProperty("Item").GetValue(Campo<object>(o, "iniChecks"), new object[] { 0 })
                        .GetType().GetProperty("Value").GetValue(Campo<System.Collections.IList>(o, "iniChecks")[0])).Checked = false;
                    o.AcceptButton.PerformClick();
                });
                Assert.True(Hilo.Until(() => !o.Visible));
                // Saving writes two places: motion goes to the prefs in dataDir, and the ini
                // option goes to config/juego.ini.
                Assert.False(Store.LoadPrefs(l.Get<string>("dataDir")).motion);
                Assert.Equal("0", Util.ReadIni(l.File("config/juego.ini"), "Graficos")["Sombras"]);
                // The reopened dialog must be filled from the saved values. It is closed with
                // Cancel so nothing is written again.
                l.ClickModal(r.X + 5, r.Y + 5);
                Form o2 = Hilo.Dialogo("OptionsForm");
                Hilo.Run(() =>
                {
                    Assert.False(Campo<CheckBox>(o2, "chMotion").Checked);
                    Assert.Equal("jugador1", Campo<TextBox>(o2, "tUser").Text);
                    Assert.Equal(2, Campo<ComboBox>(o2, "cRes").SelectedIndex);
                    o2.CancelButton.PerformClick();
                });
            }
        }

        internal static T Campo<T>(object o, string name)
        {
            // Reads a non-public instance field by name. A wrong name makes GetField return null,
            // so the GetValue call throws.
            return (T)o.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(o);
        }

        /// <summary>
        /// Halves round down in integer division: a zone at 10,20 sized 31×9 gives the point 25,24.
        /// </summary>
        internal static Point Centro(Rectangle r) { return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }

        // Lo que el launcher mandó abrir al navegador (xdg-open falso que apunta su argumento)
        internal static string Abierto(Action accion)
        {
            string dir = Path.Combine(Path.GetTempPath(), "belrinor-xdg");
            string log = Path.Combine(dir, "abierto.txt");
            // PATH is changed once per process: when dir already leads PATH, writing the script
            // and chmod are skipped. The ':' separator and the sh script need a Unix-like host.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(dir))
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "xdg-open"), "#!/bin/sh\necho \"$1\" > " + log + "\n");
                Sitio.Ejecutar("chmod", "+x " + Path.Combine(dir, "xdg-open"));
                Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
            }
            // Deleting the log before the action keeps an earlier test's URL from being returned.
            File.Delete(log);
            accion();
            // Waits for a non-empty log. If it never appears the result is null, and the caller's
            // comparison fails.
            Sitio.Esperar(() => File.Exists(log) && File.ReadAllText(log).Length > 0, 10000);
            return File.Exists(log) ? File.ReadAllText(log).Trim() : null;
        }
    }
}
