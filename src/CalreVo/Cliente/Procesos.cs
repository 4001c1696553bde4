/*
 * Builds a case-insensitive set of exact banned names and a list of prefixes from entries ending
 * in '*', with ".exe" stripped. It keeps banned title fragments of at least three characters once
 * trimmed. Every running process except this one and PIDs up to 4 is then checked. A name hit is
 * reported as "name.exe" and skips the title check. Otherwise, unless the process is in the exempt
 * list, its main window title is searched for the fragments. Failures on one process are skipped,
 * each Process is disposed, and duplicate reports are removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CalreVo.Cliente
{
    // =============================================================================
    //  SENSOR DE PROCESOS
    // -----------------------------------------------------------------------------
    //  Compara los procesos en marcha con una lista de nombres vetados (exactos o
    //  con prefijo 'nombre*') y con una lista de títulos de ventana vetados. Sólo
    //  informa; no cierra ningún proceso. Los títulos de navegadores, Discord,
    //  editores y similares no se miran.
    // =============================================================================
    public static class Procesos
    {
        /// <summary>
        /// Compared against the lowercased process name, so entries are lowercase and have no
        /// ".exe".
        /// </summary>
        private static readonly string[] SinTitulo = new[] {
            "chrome", "msedge", "firefox", "opera", "opera_gx", "brave", "vivaldi", "iexplore",
            "explorer", "discord", "telegram", "whatsapp", "notepad", "notepad++", "code",
            "winword", "obs64", "obs32"
        };

        public static List<string> Sospechosos(IEnumerable<string> nombresVetados, IEnumerable<string> titulosVetados)
        {
            var hits = new List<string>();
            var vetados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var vetadosPrefijo = new List<string>(); // patrones 'nombre*'
            foreach (var b in nombresVetados ?? Enumerable.Empty<string>())
            {
                string t = (b ?? "").Trim();
                bool prefijo = t.EndsWith("*");
                // For example, "Foo*" becomes the prefix "Foo", and "bar.exe" becomes the exact
                // name "bar".
                t = Normaliza(t.TrimEnd('*').Trim());
                if (t.Length == 0) continue;
                if (prefijo) vetadosPrefijo.Add(t); else vetados.Add(t);
            }
            var titulos = (titulosVetados ?? Enumerable.Empty<string>())
                          .Where(t => !string.IsNullOrEmpty(t) && t.Trim().Length >= 3)
                          .ToList();

            int mio = Process.GetCurrentProcess().Id;
            foreach (var proc in Process.GetProcesses())
            {
                try
                {
                    // PIDs 0 and 4 are the Windows idle and System processes, which have no useful
                    // name or window.
                    if (proc.Id == mio || proc.Id <= 4) continue;
                    string nombre = proc.ProcessName;
                    if (vetados.Contains(nombre) || vetadosPrefijo.Any(p => nombre.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                    { hits.Add(nombre + ".exe"); continue; }
                    // MainWindowTitle is not read at all when there are no title fragments.
                    if (titulos.Count == 0 || SinTitulo.Contains(nombre.ToLowerInvariant())) continue;
                    string t = proc.MainWindowTitle;
                    if (string.IsNullOrEmpty(t)) continue;
                    foreach (var v in titulos)
                        if (t.IndexOf(v.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                        { hits.Add("ventana:" + v.Trim() + " (" + nombre + ".exe)"); break; }
                }
                catch { }
                finally { proc.Dispose(); }
            }
            // Several processes with the same name produce identical entries, which Distinct
            // collapses.
            return hits.Distinct().ToList();
        }

        /// <summary>
        /// Removes one trailing ".exe", ignoring case. For example, "cheat.EXE" becomes "cheat".
        /// </summary>
        private static string Normaliza(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? s.Substring(0, s.Length - 4) : s;
        }
    }
}
