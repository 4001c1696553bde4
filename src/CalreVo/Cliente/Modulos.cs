/*
 * Opens the game process with query and read rights, lists up to 1024 of its module handles and
 * turns each into a full path. A module is dropped if its path lies under the game folder or the
 * Windows folder, or if the lowercased path contains any built-in overlay fragment or any
 * caller-supplied extra fragment. What is left is returned as "file  [path]" strings, one per file
 * name and at most 25. The method returns null only if the process cannot be opened or its modules
 * cannot be listed. If an exception occurs partway through, the entries gathered so far are
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CalreVo.Cliente
{
    // =============================================================================
    //  SENSOR DE DLLS
    // -----------------------------------------------------------------------------
    //  Lista los módulos cargados en el proceso del juego y se queda con los que no
    //  viven en la carpeta del juego ni en la de Windows y no corresponden a un
    //  overlay o software conocido (Discord, Steam, OBS, drivers gráficos,
    //  Razer/Corsair/Logitech y similares) ni a una ruta permitida extra.
    // =============================================================================

    public static class Modulos
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool EnumProcessModulesEx(IntPtr hProcess, [Out] IntPtr[] lphModule, uint cb, out uint needed, uint filter);
        [DllImport("psapi.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetModuleFileNameExW(IntPtr hProcess, IntPtr hModule, StringBuilder name, uint size);

        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        private const uint PROCESS_VM_READ = 0x0010;
        private const uint LIST_MODULES_ALL = 3;
        private const int MAX_PATH = 32768;

        /// <summary>
        /// Each entry is matched as a substring anywhere in the lowercased path. Entries that start
        /// with a backslash only match a folder name beginning with that text. Bare words such as
        /// "nvidia" also match inside file names.
        /// </summary>
        private static readonly string[] Overlays =
        {
            @"\steam\", "steamapps", "gameoverlayrenderer",
            @"\discord", "discord\\",
            "nvidia", "geforce", "nvcontainer", "_nvngx", "nvcamera",
            @"\amd\", "radeon", "atiumd", "amdihk",
            @"\razer", "rzchroma", "razerhook",
            "afterburner", "rivatuner", "rtsshooks", "obs-studio", "graphics-hook", "fraps", "bandicam", "bdcam",
            @"\logitech", "lghub", "logi_",
            @"\corsair", "icue",
            "overwolf", "wallpaper engine",
            @"\common files\microsoft shared",
            "easyanticheat", @"\battleye", @"\nahimic",
            @"\sonic",
        };

        /// Devuelve las DLLs del proceso que no son de un overlay conocido ni están en la carpeta del juego
        /// o de Windows (como máximo 25). null = no se pudo abrir el proceso o enumerar sus módulos.
        public static List<string> Sospechosos(int pidJuego, string carpetaJuego, IEnumerable<string> permitidosExtra = null)
        {
            var r = new List<string>();
            IntPtr h = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, pidJuego);
            if (h == IntPtr.Zero) return null;
            try
            {
                uint needed;
                // The array has a fixed size. needed reports the bytes required for every module,
                // so n is clamped. For example, needed = 16384 on 64-bit means 2048 modules, but
                // only the first 1024 are examined.
                IntPtr[] mods = new IntPtr[1024];
                if (!EnumProcessModulesEx(h, mods, (uint)(IntPtr.Size * mods.Length), out needed, LIST_MODULES_ALL))
                    return null;
                int n = (int)((ulong)needed / (ulong)IntPtr.Size);
                if (n > mods.Length) n = mods.Length;

                // Carpeta adds a trailing backslash, so a folder "c:\juego" does not also match a
                // sibling such as "c:\juego2\...".
                string j = Carpeta(carpetaJuego);
                string win = Carpeta(Environment.GetFolderPath(Environment.SpecialFolder.Windows));

                // rutas permitidas adicionales, en minúsculas
                var extra = new List<string>();
                if (permitidosExtra != null)
                    foreach (var e in permitidosExtra)
                    {
                        // Extra fragments are lowercased here because they are later matched with
                        // an ordinal search against the lowercased path.
                        string ae = (e ?? "").Trim().ToLowerInvariant();
                        if (ae.Length > 0) extra.Add(ae);
                    }

                // Deduplication uses only the file name, case-insensitively. The same DLL name
                // loaded from two folders is therefore reported once, with the first path seen.
                var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < n; i++)
                {
                    var sb = new StringBuilder(MAX_PATH);
                    if (GetModuleFileNameExW(h, mods[i], sb, (uint)sb.Capacity) == 0) continue;
                    string ruta = sb.ToString();
                    if (ruta.Length == 0) continue;
                    string lower = ruta.ToLowerInvariant();

                    // The empty-string check matters because Carpeta returns "" for a missing
                    // folder, and every path starts with "".
                    if (!string.IsNullOrEmpty(j) && lower.StartsWith(j)) continue;
                    if (!string.IsNullOrEmpty(win) && lower.StartsWith(win)) continue;

                    bool legit = false;
                    foreach (var s in Overlays)
                        if (lower.IndexOf(s, StringComparison.Ordinal) >= 0) { legit = true; break; }
                    if (!legit)
                        foreach (var e in extra)
                            if (lower.IndexOf(e, StringComparison.Ordinal) >= 0) { legit = true; break; }
                    if (legit) continue;

                    string archivo = System.IO.Path.GetFileName(ruta);
                    // The name is still recorded in vistos after the 25-entry cap is reached,
                    // which only affects which entries are added, not the cap.
                    if (vistos.Add(archivo) && r.Count < 25) r.Add(archivo + "  [" + ruta + "]");
                }
            }
            catch { }
            finally { CloseHandle(h); }
            return r;
        }

        /// <summary>
        /// Lowercases the folder, strips any trailing slashes and appends exactly one backslash.
        /// For example, "C:\Juego/" becomes "c:\juego\"; null or empty input becomes "".
        /// </summary>
        private static string Carpeta(string p)
        {
            if (string.IsNullOrEmpty(p)) return "";
            p = p.ToLowerInvariant().TrimEnd('\\', '/');
            return p + "\\";
        }
    }
}
