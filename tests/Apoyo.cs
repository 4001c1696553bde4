/*
 * Shared xUnit fixtures for the launcher tests. Sitio copies the site folder to a fresh temp
 * directory, compiles the game executable twice with mcs and makes a signed copy. It then starts
 * the Python licence, protection and web servers and waits until launcher.json is served; Dispose
 * kills the servers and deletes the folder. Hilo owns one background STA thread with a message
 * loop, and tests touch forms only through it, either waiting for the result or posting when a
 * modal dialog will open. Lanzador opens a real LauncherForm on a new client folder, reaches its
 * private members by reflection and simulates clicks in logical coordinates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BelriNor;
using Xunit;

// Todas las pruebas comparten el sitio y el hilo de la interfaz: van de una en una.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelriNor.Tests
{
    // Levanta los sustitutos de stubs/ sobre una copia del sitio (web 18480/18443, licencias 18490)
    public sealed class Sitio : IDisposable
    {
        public const string Web = "http://localhost:18480/";
        /// <summary>
        /// The folder four levels above the test binaries is taken as the repository root; the
        /// stubs and tests folders are resolved from it.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// A random eight-hex-digit suffix keeps separate runs from sharing a folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "belrinor-pruebas-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public string Juego { get { return Path.Combine(Dir, "juego", "Main.exe"); } }
        public string Puerta { get { return Path.Combine(Dir, "juego", "Puerta.exe"); } }
        public string Firmado { get { return Path.Combine(Dir, "juego", "Firmado.exe"); } }
        /// <summary>
        /// Server processes started by the constructor and killed in Dispose.
        /// </summary>
        private readonly List<Process> procs = new List<Process>();

        public Sitio()
        {
            Copiar(Path.Combine(Repo, "stubs", "site"), Path.Combine(Dir, "site"));
            Directory.CreateDirectory(Path.Combine(Dir, "juego"));
            // Both builds use the same source; the second defines PUERTA, which changes the
            // product name in its assembly metadata.
            Ejecutar("mcs", "-out:" + Juego + " -r:System.Windows.Forms " + Path.Combine(Repo, "stubs", "juego", "Main.cs"));
            Ejecutar("mcs", "-define:PUERTA -out:" + Puerta + " -r:System.Windows.Forms " + Path.Combine(Repo, "stubs", "juego", "Main.cs"));
            // The compiled game is also placed at the site's client/Main.exe and
            // descargas/dxwebsetup.exe, so both paths serve a real executable.
            File.Copy(Juego, Path.Combine(Dir, "site", "client", "Main.exe"));
            Directory.CreateDirectory(Path.Combine(Dir, "site", "descargas"));
            File.Copy(Juego, Path.Combine(Dir, "site", "descargas", "dxwebsetup.exe"));
            // Creates the certificate and key in Dir/cert that web.py is given below; the next
            // script writes Firmado from the compiled game.
            Ejecutar("bash", Path.Combine(Repo, "stubs", "cert.sh") + " " + Path.Combine(Dir, "cert"));
            Ejecutar("bash", Path.Combine(Repo, "tests", "firma-microsoft.sh") + " " + Juego + " " + Firmado);
            procs.Add(Lanzar("licencia.py --port 18490"));
            // The protection server is given the licence server's URL on port 18490.
            procs.Add(Lanzar("proteccion.py --port 18500 --licencias http://localhost:18490/licencia"));
            procs.Add(Lanzar("web.py --site " + Path.Combine(Dir, "site") + " --port 18480 --tls-port 18443 --cert "
                + Path.Combine(Dir, "cert", "localhost.pem") + " --key " + Path.Combine(Dir, "cert", "localhost.key")));
            // Waits up to 15 s for launcher.json to download. Esperar's result is ignored, so the
            // constructor returns even if the site never answers.
            Esperar(() => { try { using (var w = Util.Web()) w.DownloadString(Web + "launcher.json"); return true; } catch { return false; } }, 15000);
        }

        public string Archivo(string rel) { return Path.Combine(Dir, "site", rel.Replace('/', Path.DirectorySeparatorChar)); }

        private static Process Lanzar(string args)
        {
            // The first word of args is a script name resolved under stubs, and the rest, from the
            // first space on, is passed unchanged: 'licencia.py --port 18490' runs python3
            // <repo>/stubs/licencia.py --port 18490.
            return Process.Start(new ProcessStartInfo("python3", Path.Combine(Repo, "stubs", args.Split(' ')[0]) + args.Substring(args.IndexOf(' ')))
                { UseShellExecute = false, RedirectStandardOutput = true });
        }

        /// <summary>
        /// Runs a tool to completion and throws with its standard error text when the exit code is
        /// nonzero.
        /// </summary>
        public static void Ejecutar(string exe, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Standard error is read to the end before waiting, so the tool can't stall on a
                // full error pipe.
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(exe + ": " + err);
            }
        }

        private static void Copiar(string from, string to)
        {
            Directory.CreateDirectory(to);
            // File.Copy throws if a target exists, which the fresh Dir rules out.
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from)) Copiar(d, Path.Combine(to, Path.GetFileName(d)));
        }

        /// <summary>
        /// Polls every 50 ms until cond is true or ms milliseconds pass, then checks once more, so
        /// a condition that turns true at the deadline still counts.
        /// </summary>
        public static bool Esperar(Func<bool> cond, int ms = 20000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { if (cond()) return true; Thread.Sleep(50); }
            return cond();
        }

        public void Dispose()
        {
            // Errors are ignored so one dead process or a locked file doesn't stop the rest of the
            // cleanup.
            foreach (Process p in procs) try { p.Kill(); } catch { }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    /// <summary>
    /// Test classes marked [Collection("sitio")] share one Sitio, created once for the collection.
    /// </summary>
    [CollectionDefinition("sitio")]
    public class ColeccionSitio : ICollectionFixture<Sitio> { }

    // Un hilo de interfaz para todas las ventanas de las pruebas
    public static class Hilo
    {
        /// <summary>
        /// A control created on the UI thread; its BeginInvoke sends work to that thread.
        /// </summary>
        private static readonly Control host;

        static Hilo()
        {
            ManualResetEvent listo = new ManualResetEvent(false);
            Control c = null;
            // The control and its handle are created before signalling, so BeginInvoke works as
            // soon as the static constructor returns. Application.Run then keeps a message loop on
            // this thread for the whole run, and the thread is in the background so it doesn't
            // keep the process alive.
            Thread t = new Thread(() => { c = new Control(); c.CreateControl(); listo.Set(); Application.Run(); }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            listo.WaitOne();
            host = c;
        }

        // Un diálogo modal que nadie contesta no cuelga las pruebas: falla al minuto
        public static T Run<T>(Func<T> f)
        {
            // A call made on the UI thread runs directly. Otherwise the call is queued with
            // BeginInvoke rather than Invoke, so the wait can time out after 60 s instead of
            // hanging.
            if (!host.InvokeRequired) return f();
            IAsyncResult ar = host.BeginInvoke(f);
            if (!ar.AsyncWaitHandle.WaitOne(60000)) throw new TimeoutException("la interfaz no contesta (¿un diálogo abierto?)");
            return (T)host.EndInvoke(ar);
        }
        /// <summary>
        /// Wraps the action as a function that returns null, so it gets the same timeout.
        /// </summary>
        public static void Run(Action a) { Run<object>(() => { a(); return null; }); }
        // Para lo que abre un diálogo modal: no se espera
        public static void Post(Action a) { host.BeginInvoke(a); }

        // Espera la condición, evaluada en el hilo de la interfaz
        public static bool Until(Func<bool> cond, int ms = 20000) { return Sitio.Esperar(() => Run(cond), ms); }

        // El diálogo modal abierto de ese tipo (o null)
        public static Form Dialogo(string tipo, int ms = 10000)
        {
            Form f = null;
            // Polls the open forms on the UI thread for the last visible one whose runtime type
            // name matches, e.g. "MessageBoxForm". Returns null if none appears within ms.
            Until(() => (f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.GetType().Name == tipo && x.Visible)) != null, ms);
            return f;
        }

        // Texto del último globo de la bandeja (aviso de Windows)
        public static string Globo()
        {
            Form f = Dialogo("BalloonWindow");
            // Reads the balloon form's private field 'text' by reflection, so it depends on that
            // form's internal field name.
            return f == null ? null : Run(() => (string)f.GetType().GetField("text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f));
        }

        // Texto del MessageBox abierto; lo contesta con la respuesta dada
        public static string Mensaje(DialogResult respuesta, int ms = 10000)
        {
            Form f = Dialogo("MessageBoxForm", ms);
            if (f == null) return null;
            return Run(() =>
            {
                // Reads the message from the private field 'msgbox_text'; setting DialogResult
                // then closes the modal box with that answer.
                string txt = (string)f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
                f.DialogResult = respuesta;
                return txt;
            });
        }
    }

    // El launcher real, sobre una carpeta de cliente nueva
    public sealed class Lanzador : IDisposable
    {
        /// <summary>
        /// Random client folder; it is replaced when the constructor gets a root argument.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "belrinor-cliente-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public LauncherForm F;

        /// <summary>
        /// With listo false it returns as soon as the form is shown. Otherwise it waits up to 20 s
        /// for 'state' to leave Checking and Downloading, and fails the test if it doesn't.
        /// </summary>
        public Lanzador(bool listo = true, string web = Sitio.Web, string root = null)
        {
            if (root != null) Root = root;
            Directory.CreateDirectory(Root);
            F = Hilo.Run(() => { var f = new LauncherForm(web, Root); f.Show(); return f; });
            if (listo) Assert.True(Hilo.Until(() => Get<object>("state").ToString() != "Checking" && Get<object>("state").ToString() != "Downloading"), "no terminó de comprobar el cliente");
        }

        public T Get<T>(string name) { return (T)Miembro(name, null, false); }
        public void Set(string name, object v) { Miembro(name, v, true); }

        /// <summary>
        /// Looks for a field first, then a property, by name across every visibility, and runs on
        /// the UI thread. Setting a field returns its new value and setting a property returns
        /// null. A name that matches neither leaves pi null and throws.
        /// </summary>
        private object Miembro(string name, object v, bool set)
        {
            const BindingFlags bf = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            return Hilo.Run(() =>
            {
                FieldInfo fi = typeof(LauncherForm).GetField(name, bf);
                if (fi != null) { if (set) fi.SetValue(F, v); return fi.GetValue(F); }
                PropertyInfo pi = typeof(LauncherForm).GetProperty(name, bf);
                if (set) { pi.SetValue(F, v); return null; }
                return pi.GetValue(F);
            });
        }

        public object Call(string name, params object[] args)
        {
            // Takes the first method with that name and parameter count, so overloads of the same
            // arity can't be told apart. The lookup runs on the calling thread and only Invoke
            // runs on the UI thread.
            MethodInfo m = typeof(LauncherForm).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(x => x.Name == name && x.GetParameters().Length == args.Length);
            return Hilo.Run(() => m.Invoke(F, args));
        }

        public LauncherConfig Cfg { get { return Get<LauncherConfig>("cfg"); } }
        public string Estado { get { return Get<string>("stText"); } }
        public string File(string rel) { return Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar)); }

        // Pinta y pulsa como el ratón, en coordenadas lógicas (960x580)
        public void Click(int x, int y)
        {
            Hilo.Run(() =>
            {
                // Repaints first, since the clickable zones come from painting.
                F.Refresh();
                // S scales logical coordinates to pixels: x=800 at S=1.5 becomes pixel (int)1200+1
                // = 1201.
                float s = (float)typeof(LauncherForm).GetField("S", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(F);
                var e = new MouseEventArgs(MouseButtons.Left, 1, (int)(x * s) + 1, (int)(y * s) + 1, 0);
                // Sends a move and then a button-up, so hover state is set before the click is
                // handled.
                typeof(LauncherForm).GetMethod("OnMouseMove", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(F, new object[] { e });
                typeof(LauncherForm).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(F, new object[] { e });
            });
        }
        // Igual, pero sin esperar: para lo que abre un diálogo
        public void ClickModal(int x, int y)
        {
            // The repaint and the read of S are waited for. Only the mouse events are posted, so a
            // dialog opened by the click doesn't block the test.
            Hilo.Run(() => F.Refresh());
            float s = Get<float>("S");
            var e = new MouseEventArgs(MouseButtons.Left, 1, (int)(x * s) + 1, (int)(y * s) + 1, 0);
            Hilo.Post(() =>
            {
                typeof(LauncherForm).GetMethod("OnMouseMove", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(F, new object[] { e });
                typeof(LauncherForm).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(F, new object[] { e });
            });
        }

        // Las zonas clicables tras pintar (copia)
        public List<Zone> Zonas() { return Hilo.Run(() => { F.Refresh(); return new List<Zone>(Get<List<Zone>>("zones")); }); }

        // Rectángulo de la zona cuyo texto de ayuda es tip
        public System.Drawing.Rectangle Zona(string tip)
        {
            // Returns the zone's rectangle in logical coordinates and throws if no zone has that
            // tip.
            return Hilo.Run(() => { F.Refresh(); return Get<List<Zone>>("zones").First(z => z.tip == tip).r; });
        }

        public void Dispose()
        {
            // Kills each started game and waits up to 5 s for it to exit, then closes the form.
            // Errors are swallowed so the client folder is still deleted.
            try { Hilo.Run(() => { foreach (Instance i in Get<List<Instance>>("instances")) try { i.p.Kill(); i.p.WaitForExit(5000); } catch { } F.Close(); F.Dispose(); }); } catch { }
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
namespace BelriNor.Tests
{
    public static class LanzadorExt
    {
        /// <summary>
        /// Lets a test write l.Hilo(() =&gt; …) to run a lambda on the UI thread; the Lanzador
        /// argument isn't used.
        /// </summary>
        public static T Hilo<T>(this Lanzador l, Func<T> f) { return BelriNor.Tests.Hilo.Run(f); }
    }
}
