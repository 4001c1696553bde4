/*
 * Drives the client updater end to end against the shared site fixture. Each test starts a
 * launcher on a fresh client folder, edits or deletes files on disk, and then starts the launcher,
 * clicks it or calls into it. It then compares local MD5s with the site's copies under client/.
 * Waits on background work poll state until it reads Ready. The "sitio" collection keeps these
 * tests from running in parallel with the other classes that use the same site.
 */
using System;
using System.IO;
using System.Reflection;
using BelriNor;
using Xunit;

namespace BelriNor.Tests
{
    [Collection("sitio")]
    public class ClienteTests
    {
        private readonly Sitio sitio;
        public ClienteTests(Sitio s) { sitio = s; }

        /// <summary>
        /// Hashes the site's copy of a client file, using the same relative path the launcher uses
        /// locally, so both sides of each comparison name one file.
        /// </summary>
        private string Md5Sitio(string rel) { return Util.Md5File(sitio.Archivo("client/" + rel)); }

        // Una carpeta nueva se llena con los archivos de la web
        [Fact]
        public void ActualizaUnClienteNuevo()
        {
            using (var l = new Lanzador())
            {
                Assert.Equal("El cliente está al día.", l.Estado);
                Assert.Equal("Versión 12", l.Get<string>("stSub"));
                Assert.Equal(1.0, l.Get<double>("progress"), 3);
                foreach (string rel in new[] { "Main.exe", "Data/Item.bmd", "Data/Lorencia.map", "config/juego.ini" })
                    Assert.Equal(Md5Sitio(rel), Util.Md5File(l.File(rel)));
                Assert.Equal("Parche 13 el sábado: nuevo mapa y alas de tercera", l.Get<string>("preInfo"));
            }
        }

        // u = 1 se vuelve a bajar si cambia; u = 0 (lo puede tocar el jugador) se deja
        [Fact]
        public void AlArrancarSoloSeReponeLoQueSeMantieneAlDia()
        {
            using (var l = new Lanzador())
            {
                File.WriteAllText(l.File("Data/Item.bmd"), "cambiado");
                File.WriteAllText(l.File("config/juego.ini"), "[Graficos]\nSombras=0\n");
                // Start(false) reruns the startup check, which finishes in the background, so the
                // files are only read after state reaches Ready.
                l.Call("Start", false);
                Assert.True(Hilo.Until(() => l.Get<object>("state").ToString() == "Ready"));
                Assert.Equal(Md5Sitio("Data/Item.bmd"), Util.Md5File(l.File("Data/Item.bmd")));
                // Compared as text rather than by hash, because the player's edit must survive
                // unchanged.
                Assert.Equal("[Graficos]\nSombras=0\n", File.ReadAllText(l.File("config/juego.ini")));
            }
        }

        // «Reparar» devuelve también lo que cambió el jugador
        [Fact]
        public void RepararRestauraLosArchivosCambiados()
        {
            using (var l = new Lanzador())
            {
                l.Set("notesShow", null);
                File.WriteAllText(l.File("config/juego.ini"), "[Graficos]\nSombras=0\n");
                File.Delete(l.File("Data/Lorencia.map"));
                var r = l.Zona("Reparar el cliente");
                l.Click(r.X + 5, r.Y + 5);
                // The wait also requires the deleted map to exist again, so a Ready left over from
                // before the click can't end it early.
                Assert.True(Hilo.Until(() => l.Get<object>("state").ToString() == "Ready" && File.Exists(l.File("Data/Lorencia.map"))));
                Assert.Equal(Md5Sitio("config/juego.ini"), Util.Md5File(l.File("config/juego.ini")));
            }
        }

        // Las novedades salen tras actualizar y «Entendido» se recuerda
        [Fact]
        public void LasNovedadesSeRecuerdanTrasEntendido()
        {
            using (var l = new Lanzador())
            {
                PatchNotes n = l.Get<PatchNotes>("notesShow");
                Assert.Equal(12, n.version);
                Assert.Equal(3, n.items.Count);
                l.Click(630, 360);                                   // Entendido
                Assert.Null(l.Get<PatchNotes>("notesShow"));
                using (var otra = new Lanzador(true, Sitio.Web, l.Root))
                    Assert.Null(otra.Get<PatchNotes>("notesShow"));
            }
        }

        // Una descarga que no cuadra con su MD5 no se queda en su sitio
        [Fact]
        public void UnaDescargaConOtroMd5NoSeQueda()
        {
            using (var l = new Lanzador())
            {
                string path = l.File("Data/Item.bmd");
                byte[] antes = File.ReadAllBytes(path);
                // The entry keeps the real path, size and u = 1 but carries a hash that doesn't
                // match the file, so only the MD5 check can reject it.
                var f = new FileEntry { p = "Data/Item.bmd", h = new string('0', 32), s = antes.Length, u = 1 };
                // Download is reached through reflection, so its IOException arrives wrapped in
                // TargetInvocationException and is unwrapped with GetBaseException.
                var ex = Assert.Throws<TargetInvocationException>(() => l.Call("Download", f, 12, (Action<long>)(n => { }), path));
                Assert.IsType<IOException>(ex.GetBaseException());
                // The original bytes must still be there and no .tmp file may remain, so a
                // rejected download touches neither the target nor its temporary copy.
                Assert.Equal(antes, File.ReadAllBytes(path));
                Assert.False(File.Exists(path + ".tmp"));
            }
        }
    }
}
