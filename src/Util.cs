/*
 * Shared helpers for the launcher: JSON and web client factories, cache-busting URLs, file
 * hashing, path confinement, a small INI reader and writer, size formatting and URL path escaping.
 * Store keeps accounts and preferences as JSON under a data folder. Each password is encrypted
 * with the Windows data protection API for the current user, and read errors are swallowed so a
 * damaged file yields empty defaults. Guard forwards the PC id and forbidden-process scans to the
 * guard library. License posts a key and host to the configured licence URL, and Authenticode
 * checks a PE file's embedded signature against a digest of the file itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BelriNor
{
    // Zona clicable del lienzo (coordenadas lógicas 960x580)
    public class Zone
    {
        /// <summary>
        /// A rectangle in logical canvas coordinates, the handler run when it is clicked, and an
        /// optional tooltip text; the tests look zones up by tip.
        /// </summary>
        public Rectangle r; public Action click; public string tip;
        public Zone(Rectangle r, Action click, string tip = null) { this.r = r; this.click = click; this.tip = tip; }
    }

    // Un juego abierto desde el launcher (acc = null si se abrió sin cuenta)
    public class Instance { public Process p; public Account acc; }

    // Colores de marca de CalreVo
    public static class Brand
    {
        public static readonly Color Cyan = Color.FromArgb(56, 189, 248);
    }

    public static class Util
    {
        /// <summary>
        /// Each call returns a new serializer with the length cap raised to int.MaxValue, so large
        /// JSON payloads don't hit the default limit.
        /// </summary>
        public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        /// <summary>
        /// UTF-8 makes downloaded and uploaded strings decode the same way; the caller owns and
        /// must dispose the returned client.
        /// </summary>
        public static WebClient Web() { return new WebClient { Encoding = Encoding.UTF8 }; }

        // Evita cachés intermedias
        public static string NoCache(string url)
        {
            // Appends the current tick count as a query parameter, using & when the URL already
            // has a query: 'a/b.json' becomes 'a/b.json?_=<ticks>' and 'x?y=1' becomes
            // 'x?y=1&_=<ticks>'.
            return url + (url.Contains("?") ? "&" : "?") + "_=" + DateTime.UtcNow.Ticks;
        }

        public static string Md5File(string path)
        {
            // Streams the file from disk and returns its MD5 as 32 lowercase hex characters with
            // no separators; a missing file throws.
            using (MD5 md5 = MD5.Create())
            using (FileStream f = File.OpenRead(path))
                return BitConverter.ToString(md5.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        // Ruta local dentro de root; nunca fuera de ella (../, rutas absolutas)
        public static string SafeLocal(string root, string rel)
        {
            // Normalizes to forward slashes and strips leading slashes so rel cannot be rooted,
            // then converts to the platform separator and lets GetFullPath resolve any '..'. A
            // null rel counts as empty.
            string full = Path.GetFullPath(Path.Combine(root, (rel ?? "").Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
            // Root gets exactly one trailing separator, so a sibling folder such as 'game2'
            // doesn't pass as being inside 'game'. When root has no trailing separator, an empty
            // rel resolves to root itself and throws.
            string r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The comparison ignores case. 'a/../../x' resolves to the parent of root and throws
            // IOException.
            if (!full.StartsWith(r, StringComparison.OrdinalIgnoreCase)) throw new IOException("Ruta fuera de la carpeta del juego: " + rel);
            return full;
        }

        /// <summary>
        /// Returns the pairs of the named section with case-insensitive keys; a missing file gives
        /// an empty dictionary. Lines without '=' or starting with '=' are skipped, a key repeated
        /// in the section keeps its last value, and a section header that appears twice is read
        /// both times.
        /// </summary>
        public static Dictionary<string, string> ReadIni(string path, string section)
        {
            Dictionary<string, string> r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return r;
            bool inSec = false;
            foreach (string raw in File.ReadAllLines(path))
            {
                string l = raw.Trim();
                // A header switches inSec for every following line until the next header; the name
                // comparison ignores case and surrounding spaces.
                if (l.StartsWith("[") && l.EndsWith("]")) { inSec = string.Equals(l.Substring(1, l.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase); continue; }
                int eq = l.IndexOf('=');
                if (inSec && eq > 0) r[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
            }
            return r;
        }

        /// <summary>
        /// Sets one key while keeping every other line. It finds the section header and the next
        /// header after it (end), then replaces the first matching key line or inserts a new line.
        /// A missing section is appended at the end of the file together with the key.
        /// </summary>
        public static void WriteIni(string path, string section, string key, string value)
        {
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
            int start = -1, end = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                string l = lines[i].Trim();
                if (!l.StartsWith("[") || !l.EndsWith("]")) continue;
                // Once the section is found, the next header closes it; end stays at lines.Count
                // when the section is the last one.
                if (start >= 0) { end = i; break; }
                if (string.Equals(l.Substring(1, l.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase)) start = i;
            }
            if (start < 0) { lines.Add("[" + section + "]"); lines.Add(key + "=" + value); }
            else
            {
                int at = -1;
                for (int i = start + 1; i < end; i++)
                {
                    int eq = lines[i].IndexOf('=');
                    if (eq > 0 && string.Equals(lines[i].Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) { at = i; break; }
                }
                while (end > start + 1 && lines[end - 1].Trim() == "") end--;
                // The written line uses key exactly as passed and drops any spaces the file had
                // around '='.
                if (at >= 0) lines[at] = key + "=" + value; else lines.Insert(end, key + "=" + value);
            }
            string dir = Path.GetDirectoryName(path);
            // The folder is only created when the path names one, so a bare file name is written
            // to the current directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(path, lines.ToArray());
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit is GB: 1023 gives '1023 B' and
        /// 1536 gives '1.5 KB'. Larger sizes stay in GB, so 5 TB prints as '5120.0 GB'.
        /// </summary>
        public static string Size(long bytes)
        {
            string[] u = { "B", "KB", "MB", "GB" };
            double v = bytes; int i = 0;
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            // Bytes print without decimals. The larger units use one decimal and the invariant
            // culture, so the decimal separator is a dot whatever the machine's locale.
            return (i == 0 ? v.ToString("0") : v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)) + " " + u[i];
        }

        // Cada tramo de la ruta escapado para la URL
        public static string UrlPath(string rel)
        {
            // Escapes each segment but not the slashes between them: 'Data\My File.bmd' becomes
            // 'Data/My%20File.bmd'. A null rel yields an empty string.
            string[] parts = (rel ?? "").Replace('\\', '/').Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }
    }

    // Cuentas y preferencias en JSON dentro de dataDir; la contraseña, cifrada para el usuario de Windows
    public static class Store
    {
        /// <summary>
        /// On-disk form of Account; pass holds the base64 text of the protected bytes rather than
        /// the plain password.
        /// </summary>
        private class SavedAccount { public string alias, user, pass; }

        /// <summary>
        /// Returns an empty list when the file is missing, unreadable or not valid JSON. A password
        /// that can't be decoded or unprotected, such as one saved under another Windows user,
        /// loads as empty while the account itself is kept.
        /// </summary>
        public static List<Account> LoadAccounts(string dataDir)
        {
            List<Account> r = new List<Account>();
            string f = Path.Combine(dataDir, "cuentas.json");
            try
            {
                if (!File.Exists(f)) return r;
                foreach (SavedAccount s in Util.Json().Deserialize<List<SavedAccount>>(File.ReadAllText(f)) ?? new List<SavedAccount>())
                {
                    string pass = "";
                    try { pass = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s.pass ?? ""), null, DataProtectionScope.CurrentUser)); }
                    catch { }
                    r.Add(new Account { alias = s.alias, user = s.user, pass = pass });
                }
            }
            catch { }
            return r;
        }

        public static void SaveAccounts(string dataDir, List<Account> list)
        {
            // CurrentUser scope means only the same Windows user can decrypt the file; a null
            // password is stored as an encrypted empty string.
            List<SavedAccount> s = list.ConvertAll(delegate(Account a)
            {
                return new SavedAccount { alias = a.alias, user = a.user,
                    pass = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(a.pass ?? ""), null, DataProtectionScope.CurrentUser)) };
            });
            Directory.CreateDirectory(dataDir);
            // Unlike SavePrefs, failures here are not caught and reach the caller.
            File.WriteAllText(Path.Combine(dataDir, "cuentas.json"), Util.Json().Serialize(s));
        }

        /// <summary>
        /// Any read or parse failure, or a file that holds JSON null, gives default Prefs.
        /// </summary>
        public static Prefs LoadPrefs(string dataDir)
        {
            try
            {
                string f = Path.Combine(dataDir, "prefs.json");
                if (File.Exists(f)) return Util.Json().Deserialize<Prefs>(File.ReadAllText(f)) ?? new Prefs();
            }
            catch { }
            return new Prefs();
        }

        /// <summary>
        /// Errors are swallowed, so the caller gets no sign that the save failed.
        /// </summary>
        public static void SavePrefs(string dataDir, Prefs p)
        {
            try
            {
                Directory.CreateDirectory(dataDir);
                File.WriteAllText(Path.Combine(dataDir, "prefs.json"), Util.Json().Serialize(p));
            }
            catch { }
        }
    }

    // Lado del launcher de CalreVo
    public static class Guard
    {
        /// <summary>
        /// The tests expect this id inside the message shown to a banned player.
        /// </summary>
        public static string PcId() { return CalreVo.Cliente.Hardware.Hwid(); }

        // Primer programa vetado abierto, o null
        public static string Scan(List<string> list)
        {
            // The same list is passed as both arguments; only the first hit, in the order the
            // library returns them, is reported.
            List<string> hits = CalreVo.Cliente.Procesos.Sospechosos(list, list);
            return hits.Count > 0 ? hits[0] : null;
        }
    }

    public class LicenseInfo { public bool IsPro; }

    // Licencia del launcher: la concede el servicio del fabricante (licenseUrl)
    public static class License
    {
        /// <summary>
        /// Lowercase host of url, or an empty string when url is null or not an absolute URI.
        /// </summary>
        public static string Host(string url)
        {
            try { return new Uri(url).Host.ToLowerInvariant(); } catch { return ""; }
        }

        // null = sin licencia (o el servicio no contesta): launcher gratuito
        public static LicenseInfo Check(string key, string host)
        {
            // The endpoint comes from the application config key licenseUrl; with no key or no URL
            // the launcher stays free and makes no network call.
            string url = System.Configuration.ConfigurationManager.AppSettings["licenseUrl"];
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(url)) return null;
            try
            {
                string resp;
                using (WebClient wc = Util.Web())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // POSTs {"key":…, "host":…} as JSON and blocks until the reply arrives;
                    // network errors fall to the catch and return null.
                    resp = wc.UploadString(url, Util.Json().Serialize(new Dictionary<string, string> { { "key", key }, { "host", host } }));
                }
                Dictionary<string, object> d = Util.Json().DeserializeObject(resp) as Dictionary<string, object>;
                // Only a JSON boolean true in 'ok' grants a licence, so the string "true", the
                // number 1 or a missing field return null. 'pro' follows the same rule:
                // {"ok":true} gives a licence with IsPro false.
                if (d == null || !(d.ContainsKey("ok") && true.Equals(d["ok"]))) return null;
                return new LicenseInfo { IsPro = d.ContainsKey("pro") && true.Equals(d["pro"]) };
            }
            catch { return null; }
        }
    }

    public static class Authenticode
    {
        // Firmado por Microsoft Corporation, con cadena válida y sin cambios desde la firma
        public static bool IsMicrosoft(string path)
        {
            try
            {
                // The whole file is loaded into memory, and every offset below indexes this array.
                // Any out-of-range read, bad ASN.1 or failed signature throws and ends in the
                // catch as false.
                byte[] f = File.ReadAllBytes(path);
                int opt = BitConverter.ToInt32(f, 0x3c) + 24;                                 // cabecera opcional del PE
                // The magic word at the start of the optional header selects between the 32-bit
                // and 64-bit layouts, which place the certificate-table entry at different
                // offsets.
                int dir = opt + (BitConverter.ToUInt16(f, opt) == 0x20b ? 144 : 128);         // entrada de la tabla de certificados
                // at is the file offset of the certificate table and len is its size, both read
                // from that directory entry.
                int at = BitConverter.ToInt32(f, dir), len = BitConverter.ToInt32(f, dir + 4);
                SignedCms cms = new SignedCms();
                cms.Decode(f.Skip(at + 8).Take(len - 8).ToArray());                           // PKCS#7 tras WIN_CERTIFICATE
                // With true, only the signature is verified; the signer's chain is built
                // separately at the end.
                cms.CheckSignature(true);
                // Hashes with whatever digest algorithm the signer declared.
                using (HashAlgorithm h = HashAlgorithm.Create(cms.SignerInfos[0].DigestAlgorithm.FriendlyName))
                {
                    // Resumen Authenticode: todo el archivo salvo la suma de comprobación, la entrada y la tabla
                    h.TransformBlock(f, 0, opt + 64, null, 0);
                    // The skipped ranges are the 4-byte checksum at opt+64, the 8-byte
                    // certificate-table entry at dir, and the table itself from at to at+len;
                    // everything between them is hashed in file order.
                    h.TransformBlock(f, opt + 68, dir - opt - 68, null, 0);
                    h.TransformBlock(f, dir + 8, at - dir - 8, null, 0);
                    // Covers whatever follows the certificate table; when the table ends the file
                    // this is zero bytes.
                    h.TransformFinalBlock(f, at + len, f.Length - at - len);
                    byte[] d = cms.ContentInfo.Content;                                         // el resumen firmado va al final
                    // Only the trailing bytes of the signed content are compared with the computed
                    // digest, so any mismatch returns false.
                    if (!d.Skip(d.Length - h.Hash.Length).SequenceEqual(h.Hash)) return false;
                }
                X509Certificate2 c = cms.SignerInfos[0].Certificate;
                // Exact, case-sensitive comparison of the certificate's simple name.
                if (c.GetNameInfo(X509NameType.SimpleName, false) != "Microsoft Corporation") return false;
                // The result of building the chain with the default policy decides the outcome.
                using (X509Chain ch = new X509Chain()) return ch.Build(c);
            }
            catch { return false; }
        }
    }
}
