using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using BelriNor;
using Xunit;

namespace BelriNor.Tests
{
    [Collection("sitio")]
    public class JuegoTests
    {
        private readonly Sitio sitio;
        public JuegoTests(Sitio s) { sitio = s; }

        /// <summary>
        /// Clears the notes panel and the missing requirements, so a click on JUGAR goes straight
        /// to the launch and not to the DirectX question seen in JugarAbreElJuego.
        /// </summary>
        private static Lanzador Listo()
        {
            var l = new Lanzador();
            l.Set("notesShow", null);
            l.Set("missing", new List<Requirement>());
            return l;
        }

        private static string Registro(Lanzador l)
        {
            string f = l.File("juego-registro.txt");
            // Waits until the log holds the folder line; if it never appears, an empty string is
            // returned and the Contains checks fail.
            Sitio.Esperar(() => File.Exists(f) && File.ReadAllText(f).Contains("carpeta"));
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        // JUGAR abre Main.exe en la carpeta del cliente con los argumentos de la web; el launcher sigue abierto (minimizado)
        [Fact]
        public void JugarAbreElJuego()
        {
            using (var l = new Lanzador())
            {
                l.Set("notesShow", null);
                l.ClickModal(800, 498);
                // The missing requirement is asked about first; answering Yes lets the launch go
                // on.
                Assert.Contains("Falta DirectX 9.0c", Hilo.Mensaje(DialogResult.Yes));   // requisito que falta: se pregunta
                string reg = Registro(l);
                Assert.Contains("args: connect /ulocalhost /p44405", reg);
                Assert.Contains("carpeta: " + l.Root, reg);
                Assert.True(l.Hilo(() => !l.F.IsDisposed && l.F.Visible));                  // sin closeOnPlay no se cierra
                Assert.Single(l.Get<List<Instance>>("instances"));
            }
        }

        // Con closeOnPlay el launcher se cierra al jugar
        [Fact]
        public void ConCloseOnPlayElLauncherSeCierra()
        {
            using (var l = Listo())
            {
                l.Cfg.closeOnPlay = true;
                l.Click(800, 498);
                Assert.True(Hilo.Until(() => l.F.IsDisposed || !l.F.Visible));
                Registro(l);
            }
        }

        // El tope de juegos abiertos (1 en el launcher gratuito)
        [Fact]
        public void NoPasaDelTopeDeJuegos()
        {
            using (var l = Listo())
            {
                l.Click(800, 498);
                Registro(l);
                // launchLock is set back to DateTime.MinValue so the second click is not held by
                // it and the refusal comes from the cap on open games.
                l.Set("launchLock", DateTime.MinValue);
                l.ClickModal(800, 498);
                Assert.Equal("Ya tienes 1 juego(s) abierto(s). El máximo es 1.", Hilo.Mensaje(DialogResult.OK));
            }
        }

        // Sin Main.exe lo dice
        [Fact]
        public void SinElJuegoLoDice()
        {
            using (var l = Listo())
            {
                File.Delete(l.File("Main.exe"));
                l.ClickModal(800, 498);
                Assert.StartsWith("No encuentro Main.exe en la carpeta del cliente.", Hilo.Mensaje(DialogResult.OK));
            }
        }

        // La puerta: con Main.exe = "BG Puerta" y Main.bgx al lado, la comprobación devuelve Main.bgx a Main.exe
        [Fact]
        public void LaPuertaDevuelveElJuegoASuNombre()
        {
            using (var l = Listo())
            {
                // Main.bgx holds the real game and Main.exe the door; DoorActive and LocalFile
                // must both see that before Start.
                File.Copy(sitio.Juego, l.File("Main.bgx"));
                File.Copy(sitio.Puerta, l.File("Main.exe"), true);
                Assert.True((bool)l.Call("DoorActive"));
                Assert.Equal(l.File("Main.bgx"), l.Call("LocalFile", "Main.exe"));
                l.Call("Start", false);
                Assert.True(Hilo.Until(() => l.Get<object>("state").ToString() == "Ready"));
                // After Start the real game is back under Main.exe and Main.bgx is gone.
                Assert.False(File.Exists(l.File("Main.bgx")));
                Assert.Equal(Util.Md5File(sitio.Juego), Util.Md5File(l.File("Main.exe")));
            }
        }

        // El chip "Falta …" baja el instalador por https y no lo ejecuta si no lo firma Microsoft
        [Fact]
        public void ElInstaladorSinFirmaDeMicrosoftNoSeEjecuta()
        {
            using (var l = new Lanzador())
            {
                l.Set("notesShow", null);
                Assert.True(Hilo.Until(() => l.Get<List<Requirement>>("missing").Count == 1));
                l.ClickModal(80, 420);
                Assert.StartsWith("Falta DirectX 9.0c, necesario para el juego.", Hilo.Mensaje(DialogResult.Yes));
                Assert.Equal("El instalador descargado no está firmado por Microsoft. Por seguridad no se ejecuta.", Hilo.Mensaje(DialogResult.OK));
                // The rejected installer must not be left in the temp folder.
                Assert.Empty(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "BelriNor"), "instalador-*"));

                // Firmado como "Microsoft Corporation" (CA de pruebas) y cambiado después de firmarlo: tampoco se ejecuta
                Assert.True(Authenticode.IsMicrosoft(sitio.Firmado));
                byte[] b = File.ReadAllBytes(sitio.Firmado);
                b[0x200] ^= 0xff;
                // The altered copy replaces the site's download, so the next click fetches a file
                // whose content no longer matches its signature.
                File.WriteAllBytes(sitio.Archivo("descargas/dxwebsetup.exe"), b);
                // Waits for the earlier requirement work to end and for the requirement to be
                // listed again before clicking.
                Assert.True(Hilo.Until(() => l.Get<string>("reqBusy") == null && l.Get<List<Requirement>>("missing").Count == 1));
                l.ClickModal(80, 420);
                Assert.StartsWith("Falta DirectX 9.0c, necesario para el juego.", Hilo.Mensaje(DialogResult.Yes));
                Assert.Equal("El instalador descargado no está firmado por Microsoft. Por seguridad no se ejecuta.", Hilo.Mensaje(DialogResult.OK));
            }
        }

        // El mutex con nombre y la ventana que busca el juego
        [Fact]
        public void ElCerrojoDelJuegoQuedaCreado()
        {
            using (var l = new Lanzador(false))
            {
                Mutex m;
                Assert.Equal("BelriNorMU_Cerrojo", l.Get<string>("lockName"));
                Assert.NotNull(l.Get<Mutex>("lockMutex"));
                // TryOpenExisting finds the mutex by name, so it exists in the system and not only
                // as the launcher's field.
                Assert.True(Mutex.TryOpenExisting("BelriNorMU_Cerrojo", out m));
                Assert.NotEqual(IntPtr.Zero, l.Get<NativeWindow>("lockWindow").Handle);
            }
        }
    }
}
