using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace CalreVo.Cliente
{
    /// <summary>Hash SHA-256 de los archivos del juego/launcher, para que el
    /// servidor detecte si alguien modificó algo.</summary>
    public static class Integridad
    {
        public static string HashArchivo(string ruta)
        {
            // Errors from opening the file, such as a lock or denied access, propagate to the
            // caller.
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(ruta))
            {
                var h = sha.ComputeHash(f);
                var sb = new System.Text.StringBuilder(h.Length * 2);
                // Lowercase hex, 64 characters for SHA-256.
                foreach (var b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Mapea ruta relativa (con /) -> hash ("" si no existe).</summary>
        public static Dictionary<string, string> Manifiesto(string baseDir, IEnumerable<string> relativos)
        {
            var m = new Dictionary<string, string>();
            foreach (var rel in relativos)
            {
                var ruta = Path.Combine(baseDir, rel.Replace('/', Path.DirectorySeparatorChar));
                // Keys keep the caller's '/' form. A repeated path overwrites its earlier entry.
                m[rel] = File.Exists(ruta) ? HashArchivo(ruta) : "";
            }
            return m;
        }
    }
}
