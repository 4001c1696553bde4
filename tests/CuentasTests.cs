/*
 * Covers the accounts feature of the Pro launcher. Accounts are added and removed through the
 * dialogs, and auto-login writes config/cuenta.ini before the game starts and puts it back once
 * the game has gone. Level and reset lookups read the site's cuentas.json and raise toast alerts.
 * Tests empty the missing list first, so no missing-requirement question comes up when a game is
 * launched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BelriNor;
using Xunit;

namespace BelriNor.Tests
{
    [Collection("sitio")]
    public class CuentasTests
    {
        private readonly Sitio sitio;
        public CuentasTests(Sitio s) { sitio = s; }

        /// <summary>
        /// Builds a Pro launcher with no missing requirements and one account added straight to the
        /// accounts list, without going through the dialog.
        /// </summary>
        private static Lanzador ConCuenta(string user, string pass)
        {
            var l = ProTests.Pro();
            l.Set("missing", new List<Requirement>());
            l.Get<List<Account>>("accounts").Add(new Account { user = user, pass = pass });
            return l;
        }

        /// <summary>
        /// Waits for the user's entry in accInfo, then reads it through l.Hilo. If the wait runs
        /// out, the result is null instead of an exception.
        /// </summary>
        private static string Info(Lanzador l, string user)
        {
            var info = l.Get<Dictionary<string, string>>("accInfo");
            Hilo.Until(() => info.ContainsKey(user));
            return l.Hilo(() => info.ContainsKey(user) ? info[user] : null);
        }

        // Añadir una cuenta, ver su mejor personaje, jugar con auto-login, VER y quitarla
        [Fact]
        public void CuentasAnadirJugarYQuitar()
        {
            using (var l = ProTests.Pro())
            {
                l.Set("missing", new List<Requirement>());
                l.Click(898, 84);                                                      // CUENTAS
                l.ClickModal(790, 127);                                                // + Añadir cuenta
                Form d = Hilo.Dialogo("AccountForm");
                // The second text box is the user name. The password box stays empty, so this
                // accept click must be refused.
                Hilo.Run(() => { d.Controls.OfType<TextBox>().ElementAt(1).Text = "jugador1"; ((Button)d.AcceptButton).PerformClick(); });
                Assert.True(l.Hilo(() => d.Visible));                                  // sin contraseña sigue abierto
                Assert.Equal("Escribe el usuario y la contraseña.", l.Hilo(() => d.Controls.OfType<Label>().First(x => x.Text.StartsWith("Escribe")).Text));
                Hilo.Run(() => { d.Controls.OfType<TextBox>().ElementAt(2).Text = "clave123"; ((Button)d.AcceptButton).PerformClick(); });
                // Both conditions are needed, because the dialog closing alone doesn't prove the
                // account was stored.
                Assert.True(Hilo.Until(() => !d.Visible && l.Get<List<Account>>("accounts").Count == 1));
                // The saved cuentas.json must not contain the plain password, yet a second
                // launcher later reads it back as clave123, so it is stored in another form.
                Assert.DoesNotContain("clave123", File.ReadAllText(Path.Combine(l.Get<string>("dataDir"), "cuentas.json")));
                l.Call("RefreshLevels");
                // The expected text joins character name, level and resets with middle dots, taken
                // from the site's entry for jugador1.
                Assert.Equal("ElfaLuz · nivel 400 · 41 resets", Info(l, "jugador1"));

                l.Click(865, 139);                                                     // JUGAR de la cuenta
                string reg = l.File("juego-registro.txt");
                // The game's log is a file, so it is polled until it mentions cuenta.ini, showing
                // the login ini was written before the game read it.
                Assert.True(Sitio.Esperar(() => File.Exists(reg) && File.ReadAllText(reg).Contains("cuenta.ini")));
                Assert.Contains("ini config/cuenta.ini: [Login] | User=jugador1 | Password=clave123 | Remember=1", File.ReadAllText(reg));
                // Once the account's game runs, its row gains a 74×28 zone at 828,125. It spans x
                // 828–902 and y 125–153, so it covers the point 865,139 clicked next.
                Assert.Contains(l.Zonas(), z => z.r == new System.Drawing.Rectangle(828, 125, 74, 28));
                l.Click(865, 139);                                                     // VER: trae su juego
                // The second click on the same spot must not start another game, so instances
                // still holds one.
                Assert.Single(l.Get<List<Instance>>("instances"));

                using (var otra = new Lanzador(false, Sitio.Web, l.Root))              // sobreviven a un reinicio
                    Assert.Equal("clave123", otra.Get<List<Account>>("accounts").Single().pass);

                l.ClickModal(920, 139);                                                // quitar
                Assert.StartsWith("¿Quitar la cuenta jugador1 del launcher?", Hilo.Mensaje(DialogResult.Yes));
                Assert.True(Hilo.Until(() => l.Get<List<Account>>("accounts").Count == 0));
            }
        }

        // El .ini del juego vuelve a quedar como estaba al cerrarse el juego
        [Fact]
        public void ElIniDelJuegoSeRestauraAlCerrar()
        {
            using (var l = ConCuenta("jugador1", "clave123"))
            {
                string ini = l.File("config/cuenta.ini");
                File.WriteAllText(ini, "[Login]\nUser=otro\n");
                l.Call("StartGame", l.Get<List<Account>>("accounts")[0]);          // antes pasa por la protección
                Assert.True(Hilo.Until(() => l.Get<List<Instance>>("instances").Count == 1));
                // While the game runs, the ini holds the account's user instead of the otro value
                // written before.
                Assert.Equal("jugador1", Util.ReadIni(ini, "Login")["User"]);
                Instance i = l.Get<List<Instance>>("instances").Single();
                i.p.Kill(); i.p.WaitForExit();
                // A stream opened with FileShare.Read blocks writers, so this Tick cannot put the
                // ini back. The following Tick runs after the stream is closed.
                using (new FileStream(ini, FileMode.Open, FileAccess.Read, FileShare.Read))   // otro lo tiene abierto: no se puede escribir
                    l.Call("Tick");
                l.Call("Tick");                                                        // se reintenta con la copia guardada
                Assert.Equal("[Login]\nUser=otro\n", File.ReadAllText(ini));
            }
        }

        // Contraseña mala: 401 y la cuenta queda marcada
        [Fact]
        public void UnaContrasenaMalaSeMarca()
        {
            using (var l = ConCuenta("jugador1", "mala"))
            {
                l.Call("RefreshLevels");
                Assert.Equal("Usuario o contraseña incorrectos", Info(l, "jugador1"));
                Assert.Contains("jugador1", l.Get<HashSet<string>>("accBad"));
            }
        }

        // Se avisa al pasar un nivel de alertLevels y al hacer reset
        [Fact]
        public void SeAvisaDeNivelYReset()
        {
            // The test edits the site's shared cuentas.json, which other tests read. The original
            // text is kept and written back in finally, even when an assert fails.
            string f = sitio.Archivo("cuentas.json");
            string antes = File.ReadAllText(f);
            using (var l = ConCuenta("jugador1", "clave123"))
                try
                {
                    l.Call("RefreshLevels");
                    // The first refresh records the starting level and resets that later refreshes
                    // compare against.
                    Info(l, "jugador1");
                    // Raising the level from 120 to 205 passes 200, so the toast names 200 as the
                    // step reached and 205 as the new level.
                    File.WriteAllText(f, antes.Replace("\"level\": 120", "\"level\": 205"));
                    l.Call("RefreshLevels");
                    Assert.True(Hilo.Until(() => l.Get<string>("toastText") == "¡Nivel 200!  Mulita ha llegado a nivel 205."));
                    // Each edit starts from the original text. This write therefore sets the level
                    // back to 120 and only raises resets from 41 to 42.
                    File.WriteAllText(f, antes.Replace("\"resets\": 41", "\"resets\": 42"));
                    l.Call("RefreshLevels");
                    Assert.True(Hilo.Until(() => l.Get<string>("toastText") == "¡Reset!  ElfaLuz ha hecho reset (42)."));
                }
                finally { File.WriteAllText(f, antes); }
        }
    }
}
