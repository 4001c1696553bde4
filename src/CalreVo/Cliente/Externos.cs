/*
 * Scans running processes other than the game and this process for memory signatures through
 * Memoria, and returns one "name.exe: hit" string per match. Buscar first sorts the signatures
 * into anchored ones (with an address) and free ones, each either common or tied to a process
 * name. For every process that passes the exclusions, it joins the common list with that process's
 * own list. One stopwatch, a counter of inspected processes and the size of the result list bound
 * the whole pass. Free signatures get whatever time is left. RutaImagen supplies the image path
 * used by the Windows-folder and permitted-path checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace CalreVo.Cliente
{
    // Busca firmas de memoria en los procesos ajenos al juego y al launcher,
    // saltando los de %WINDIR%, las apps de uso común y los permitidos.
    public static class Externos
    {
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageNameW(IntPtr h, uint flags,
            StringBuilder buf, ref uint size);

        // Apps de uso común que no se inspeccionan (en minúsculas y sin .exe).
        private static readonly string[] AppsSeguras = new[] {
            "chrome","msedge","firefox","opera","opera_gx","brave","vivaldi","iexplore",
            "discord","telegram","whatsapp","slack","spotify","steam","steamwebhelper",
            "obs64","obs32","teamviewer","anydesk","rustdesk","parsec",
            "nvidia share","nvcontainer","radeonsoftware","code","devenv","explorer",
            "searchapp","startmenuexperiencehost","onedrive","dropbox","googledrivefs",
            "wallpaper32","wallpaper64",
            "msmpeng","securityhealthservice"
        };

        // Devuelve "<proceso>.exe: <hallazgo>" por cada coincidencia (se corta
        // pasadas las 20). Solo actúa si el proceso propio es de 64 bits. Las
        // firmas con dirección se buscan ancladas; las libres, si conLibres, con
        // el tiempo que quede del tope.
        public static List<string> Buscar(int pidJuego, int pidPropio,
                                          IList<Memoria.Firma> firmas,
                                          IEnumerable<string> permitidos = null,
                                          int topeMs = 2500, int topeMbPorProc = 64,
                                          int maxProc = 256, bool conLibres = true)
        {
            var res = new List<string>();
            // IntPtr.Size is 8 only in a 64-bit process; any other process gets an empty list.
            if (IntPtr.Size != 8) return res;
            if (firmas == null || firmas.Count == 0) return res;
            // For example "C:\Windows" becomes "c:\windows\". The trailing backslash keeps a path
            // such as "c:\windowsapps\..." from matching the prefix test.
            var winDir = Carpeta(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            var okPerm = new List<string>();
            if (permitidos != null)
                foreach (var pm in permitidos)
                {
                    // Null and blank entries are dropped. Entries are lowercased because they are
                    // compared by ordinal substring against the lowercased name and path.
                    var t = (pm ?? "").Trim().ToLowerInvariant();
                    if (t.Length > 0) okPerm.Add(t);
                }
            // Firmas con dirección (ancladas) y libres, comunes o por nombre de proceso.
            var huellas = new List<Memoria.Firma>();   // con dirección, comunes
            var libres = new List<Memoria.Firma>();    // sin dirección, comunes
            // Lookups use proc.ProcessName, which has no ".exe". The case-insensitive comparer
            // lets Proceso "Foo" select process "foo".
            var porProc = new Dictionary<string, List<Memoria.Firma>>(StringComparer.OrdinalIgnoreCase);
            var porProcLib = new Dictionary<string, List<Memoria.Firma>>(StringComparer.OrdinalIgnoreCase);
            foreach (var fi in firmas)
            {
                if (fi == null) continue;
                // A Direccion of zero or below marks a free signature.
                var huella = fi.Direccion > 0;
                if (fi.Proceso == null) { (huella ? huellas : libres).Add(fi); continue; }
                var map = huella ? porProc : porProcLib;
                List<Memoria.Firma> l;
                if (!map.TryGetValue(fi.Proceso, out l)) { l = new List<Memoria.Firma>(); map[fi.Proceso] = l; }
                l.Add(fi);
            }
            // Sin firmas aplicables no hay que mirar los procesos.
            if (huellas.Count == 0 && porProc.Count == 0 && (!conLibres || (libres.Count == 0 && porProcLib.Count == 0))) return res;

            var timer = Stopwatch.StartNew();
            int n = 0;
            Process[] procesos;
            // If process enumeration fails, an empty list comes back rather than an exception.
            try { procesos = Process.GetProcesses(); }
            catch { return res; }
            foreach (var proc in procesos)
            {
                // Once the time cap passes, maxProc processes have been inspected, or more than 20
                // results exist, the loop keeps running only to dispose the remaining Process
                // objects.
                if (timer.ElapsedMilliseconds > topeMs || n >= maxProc || res.Count > 20)
                    { try { proc.Dispose(); } catch { } continue; }
                int pid = 0; string nombre = "";
                // Id or ProcessName can throw if the process has already exited; that process is
                // disposed and skipped.
                try { pid = proc.Id; nombre = proc.ProcessName; }
                catch { try { proc.Dispose(); } catch { } continue; }
                try
                {
                    // A continue here still reaches the finally block, so the Process is disposed.
                    if (pid == pidJuego || pid == pidPropio || pid <= 4) continue;
                    string ruta = RutaImagen(pid);
                    string rl = (ruta ?? "").ToLowerInvariant();
                    string nl = nombre.ToLowerInvariant();
                    // Imágenes bajo %WINDIR%: se saltan.
                    if (rl.Length > 0 && !string.IsNullOrEmpty(winDir) && rl.StartsWith(winDir)) continue;
                    bool seguro = false;
                    // This is an exact match against the fixed list, so "chrome" is exempt but
                    // "chrome2" is not.
                    foreach (var a in AppsSeguras) if (nl == a) { seguro = true; break; }
                    // A permitted entry only needs to appear inside the name or the path. For
                    // example "tool" exempts "mytool" and any path containing "tool".
                    if (!seguro)
                        foreach (var p in okPerm)
                            if (nl.IndexOf(p, StringComparison.Ordinal) >= 0 ||
                                (rl.Length > 0 && rl.IndexOf(p, StringComparison.Ordinal) >= 0))
                            { seguro = true; break; }
                    if (seguro) continue;

                    // n counts only processes that reach scanning, so maxProc limits scans rather
                    // than enumeration.
                    n++;
                    // Huellas: las comunes (sin proc) + las de SU nombre de imagen.
                    List<Memoria.Firma> specHuella;
                    // Unir builds a new list when a name-specific list exists, so the shared
                    // common lists are never extended.
                    List<Memoria.Firma> huellasProc = (porProc.TryGetValue(nombre, out specHuella))
                        ? Unir(huellas, specHuella) : huellas;
                    if (huellasProc.Count > 0)
                    {
                        var hits = Memoria.BuscarAncladas(pid, huellasProc);
                        if (hits != null)
                            foreach (var h in hits)
                            {
                                res.Add(nombre + ".exe: " + h);
                                // The check runs after Add, so the result can hold 21 entries. The
                                // free-signature step below is then skipped.
                                if (res.Count > 20) break;
                            }
                    }
                    // Firmas libres: las comunes + las de su nombre, acotadas al
                    // tiempo restante del tope.
                    if (conLibres && res.Count <= 20)
                    {
                        List<Memoria.Firma> specLibre;
                        List<Memoria.Firma> libresProc = porProcLib.TryGetValue(nombre, out specLibre)
                            ? Unir(libres, specLibre) : libres;
                        if (libresProc.Count > 0)
                        {
                            // With topeMs 2500 and 1000 ms elapsed, 1500 ms are passed. With 2400
                            // ms elapsed the remaining 100 is raised to 200, so the pass can run
                            // past topeMs.
                            var resto = (int)Math.Max(200, topeMs - timer.ElapsedMilliseconds);
                            var hits = Memoria.Buscar(pid, libresProc, topeMbPorProc, resto);
                            if (hits != null)
                                foreach (var h in hits)
                                {
                                    res.Add(nombre + ".exe: " + h);
                                    if (res.Count > 20) break;
                                }
                        }
                    }
                }
                catch { }
                finally { try { proc.Dispose(); } catch { } }
            }
            return res;
        }

        /// <summary>
        /// Returns "" when the process cannot be opened or the query fails. Callers then skip the
        /// Windows-folder test and match permitted entries against the name only.
        /// </summary>
        private static string RutaImagen(int pid)
        {
            var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return "";
            try
            {
                var sb = new StringBuilder(1024);
                // The 1024-character capacity goes in as the buffer size; the call writes back the
                // length it used.
                uint cap = (uint)sb.Capacity;
                return QueryFullProcessImageNameW(h, 0, sb, ref cap) ? sb.ToString() : "";
            }
            catch { return ""; }
            finally { CloseHandle(h); }
        }

        /// <summary>
        /// If b is null or empty, a itself is returned; otherwise a copy of a with b appended.
        /// </summary>
        private static List<Memoria.Firma> Unir(List<Memoria.Firma> a, List<Memoria.Firma> b)
        {
            if (b == null || b.Count == 0) return a;
            var r = new List<Memoria.Firma>(a); r.AddRange(b); return r;
        }

        // Carpeta normalizada con '\' final (WINDIR para la exclusión de ruta).
        private static string Carpeta(string p)
        {
            if (string.IsNullOrEmpty(p)) return "";
            // An empty or null input gives "". The winDir check in Buscar then never excludes
            // anything.
            return p.ToLowerInvariant().TrimEnd('\\', '/') + "\\";
        }
    }
}
