using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace CalreVo.Cliente
{
    // =============================================================================
    //  SENSOR DE MEMORIA
    // -----------------------------------------------------------------------------
    //  Busca patrones de bytes de cheats conocidos en la memoria del proceso del
    //  juego, en toda la memoria legible o en una dirección concreta. Sólo lee
    //  memoria; no escribe nada en el proceso.
    // =============================================================================

    public static class Memoria
    {
        /// <summary>
        /// These imports only query and read the other process. The two padding fields in
        /// MEMORY_BASIC_INFORMATION give it the 64-bit layout, which is why the scans refuse to run
        /// from a 32-bit process.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr VirtualQueryEx(IntPtr hProcess, IntPtr addr, out MEMORY_BASIC_INFORMATION mbi, IntPtr len);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr baseAddr, byte[] buffer, IntPtr size, out IntPtr leido);
        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool EnumProcessModulesEx(IntPtr hProcess, [Out] IntPtr[] lphModule, uint cb, out uint needed, uint filter);

        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        private const uint PROCESS_VM_READ = 0x0010;
        private const uint MEM_COMMIT = 0x1000;
        private const uint PAGE_NOACCESS = 0x01;
        private const uint PAGE_GUARD = 0x100;
        private const uint PAGE_READONLY = 0x02;
        private const uint PAGE_READWRITE = 0x04;
        private const uint PAGE_WRITECOPY = 0x08;
        private const uint PAGE_EXECUTE_READ = 0x20;
        private const uint PAGE_EXECUTE_READWRITE = 0x40;
        private const uint PAGE_EXECUTE_WRITECOPY = 0x80;
        private const uint LIST_MODULES_ALL = 3;

        // Base de imagen por defecto de un exe; las direcciones de los patrones anclados son relativas a ella
        private const long ImageBaseRef = 0x400000;

        public class Firma
        {
            public string Nombre;
            public byte[]  Bytes;      // bytes buscados
            public bool[]  Mask;       // true = el byte debe coincidir exactamente
            public long    Direccion;  // dirección esperada, 0 = buscar en toda la memoria
            public string  Proceso;    // nombre del proceso sin .exe, o null si es genérico
        }

        // Normaliza el nombre del patrón a sólo el nombre del proceso (le quita la
        // extensión .exe); null si está vacío o termina en '*'.
        public static string ProcesoDe(string nombre)
        {
            string a = (nombre ?? "").Trim();
            if (a.Length == 0 || a.EndsWith("*")) return null;
            if (a.Length >= 4 && a.Substring(a.Length - 4).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            {
                string ap = a.Substring(0, a.Length - 4).Trim();
                if (ap.Length > 0) a = ap;
            }
            return a;
        }

        /// Parsea el patrón: "XX XX ?? XX" separado por espacios o tabuladores, o "XXXX" seguido.
        /// Devuelve null si el patrón es inválido.
        public static Firma Parse(string nombre, string patron, string direccionHex = null)
        {
            if (string.IsNullOrEmpty(patron)) return null;
            patron = patron.Trim();

            long expectedAddress = 0;
            if (!string.IsNullOrEmpty(direccionHex))
            {
                string ds = direccionHex.Trim();
                // An address that does not parse as hex silently becomes 0, which turns the
                // signature into a whole-memory search.
                if (ds.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) ds = ds.Substring(2);
                if (!long.TryParse(ds, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out expectedAddress))
                    expectedAddress = 0;
            }

            string[] toks;
            // Without separators the text is cut into pairs, so "4889??C3" gives 48, 89, ??, C3. A
            // lone "?" is only accepted when tokens are separated.
            if (patron.IndexOf(' ') < 0 && patron.IndexOf('\t') < 0)
            {
                if (patron.Length % 2 != 0) return null;
                var lista = new System.Collections.Generic.List<string>();
                for (int i = 0; i < patron.Length; i += 2) lista.Add(patron.Substring(i, 2));
                toks = lista.ToArray();
            }
            else toks = patron.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            var bytes = new System.Collections.Generic.List<byte>();
            var mask = new System.Collections.Generic.List<bool>();
            foreach (string t in toks)
            {
                string tt = t.Trim();
                if (tt == "??" || tt == "?" || tt == "**")
                {
                    bytes.Add(0); mask.Add(false);
                }
                else if (tt.Length == 2 && byte.TryParse(tt, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte B))
                {
                    bytes.Add(B); mask.Add(true);
                }
                else
                {
                    return null; // token desconocido => el patrón entero no es parseable
                }
            }

            // The 512 upper bound is what lets BuscarAncladas read into a fixed 512-byte buffer.
            if (bytes.Count < 4 || bytes.Count > 512) return null;
            // Unanchored signatures are indexed by their first byte in Buscar, so that byte cannot
            // be a wildcard.
            if (expectedAddress == 0 && !mask[0]) return null; // sin dirección, el primer byte debe ser fijo
            return new Firma { Nombre = nombre ?? "", Bytes = bytes.ToArray(), Mask = mask.ToArray(), Direccion = expectedAddress, Proceso = ProcesoDe(nombre) };
        }

        /// Recorre la memoria commit legible del proceso y devuelve los nombres de las firmas encontradas.
        /// null = no se pudo abrir el proceso o el proceso actual no es de 64 bits.
        /// topeMb: límite de lectura en MB / topeMs: tiempo máximo en ms
        public static List<string> Buscar(int pidJuego, IList<Firma> firmas, int topeMb = 300, int topeMs = 2000)
        {
            var encont = new List<string>();
            if (IntPtr.Size != 8) return null;
            if (firmas == null || firmas.Count == 0) return encont;

            IntPtr h = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, pidJuego);
            if (h == IntPtr.Zero) return null;

            try
            {
                // firmas sin dirección fija, indexadas por su primer byte
                var porPrimero = new List<Firma>[256];
                var pendientes = new HashSet<Firma>();
                int maxLen = 1;
                foreach (var f in firmas)
                {
                    if (f == null || f.Bytes == null || f.Bytes.Length == 0 || f.Mask == null || f.Mask.Length != f.Bytes.Length) continue;
                    // Anchored signatures (Direccion > 0) are left to BuscarAncladas. A signature
                    // that is found is removed from pendientes, so each name is reported at most
                    // once.
                    if (!f.Mask[0] || f.Direccion > 0) continue;
                    int idx = f.Bytes[0];
                    if (porPrimero[idx] == null) porPrimero[idx] = new List<Firma>();
                    porPrimero[idx].Add(f);
                    pendientes.Add(f);
                    if (f.Bytes.Length > maxLen) maxLen = f.Bytes.Length;
                }
                if (pendientes.Count == 0) return encont;

                var sw = Stopwatch.StartNew();
                long cuentaBytes = (long)topeMb * 1024 * 1024;
                long leidos = 0;
                // Each read takes up to 1 MB plus maxLen - 1 bytes, but matches only start inside
                // the first 1 MB. The extra tail catches a pattern that begins just before the 1
                // MB mark. With maxLen 16 the buffer is 1048592 bytes, the read is at most
                // 1048591, and start positions run 0..1048575.
                byte[] chunk = new byte[1024 * 1024 + maxLen]; // margen para patrones que cruzan el final del bloque
                IntPtr mbSize = (IntPtr)Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION));

                ulong addr = 0;
                // 0x7FFFFFFFFFFF is the top of the 64-bit user address space. Setting addr to it
                // is how the inner loops end the whole walk.
                while (addr < 0x7FFFFFFFFFFF)
                {
                    MEMORY_BASIC_INFORMATION mbi;
                    if (VirtualQueryEx(h, (IntPtr)(long)addr, out mbi, mbSize) == IntPtr.Zero) break;
                    ulong baseAddr = (ulong)mbi.BaseAddress.ToInt64();
                    ulong tam = (ulong)mbi.RegionSize.ToInt64();
                    if (tam == 0) break;
                    ulong fin = baseAddr + tam;
                    // This stops the walk if a query ever returns a region that does not move past
                    // the current address.
                    if (fin <= addr) break; // la región no avanza
                    addr = fin;

                    if (mbi.State != MEM_COMMIT) continue;
                    if ((mbi.Protect & PAGE_GUARD) != 0) continue;
                    if ((mbi.Protect & PAGE_NOACCESS) != 0) continue;
                    if (!Legible(mbi.Protect)) continue;

                    ulong off = 0;
                    while (off < tam)
                    {
                        // Both budgets are checked once per 1 MB block, so a scan can run one
                        // block past them. leidos counts a full 1 MB per block even when less was
                        // read. topeMb 300 allows 314572800 bytes.
                        if (sw.ElapsedMilliseconds > topeMs || leidos > cuentaBytes) { addr = 0x7FFFFFFFFFFF; break; }
                        int bloque = (int)Math.Min((ulong)(chunk.Length - 1), tam - off);
                        IntPtr leido;
                        ReadProcessMemory(h, (IntPtr)(long)(baseAddr + off), chunk, (IntPtr)bloque, out leido);
                        int n = (int)leido.ToInt64();
                        // An unreadable block is skipped 1 MB at a time and is not counted against
                        // the byte budget.
                        if (n <= 0) { off += 1024 * 1024; continue; }
                        // The last block of a region has no following block to overlap with, so
                        // every byte read is a valid start there.
                        int limite = (off + 1024 * 1024 >= tam) ? n : Math.Min(n, 1024 * 1024);
                        for (int i = 0; i < limite; i++)
                        {
                            var cand = porPrimero[chunk[i]];
                            if (cand == null) continue;
                            for (int k = 0; k < cand.Count; k++)
                            {
                                var f = cand[k];
                                if (!pendientes.Contains(f)) continue;
                                int len = f.Bytes.Length;
                                // Patterns that would run past the bytes actually read are not
                                // compared.
                                if (i + len > n) continue;
                                if (Coincide(chunk, i, f))
                                {
                                    encont.Add(f.Nombre);
                                    pendientes.Remove(f);
                                    if (pendientes.Count == 0) { addr = 0x7FFFFFFFFFFF; off = tam; break; }
                                }
                            }
                            if (pendientes.Count == 0) break;
                        }
                        leidos += 1024 * 1024;
                        off += 1024 * 1024;
                    }
                }
            }
            catch { }
            finally
            {
                CloseHandle(h);
            }
            return encont;
        }

        private static bool Coincide(byte[] buf, int off, Firma f)
        {
            var pat = f.Bytes; var mask = f.Mask;
            for (int i = 0; i < pat.Length; i++)
                if (mask[i] && buf[off + i] != pat[i]) return false;
            return true;
        }

        // Modo ANCLADO: cada firma trae su dirección relativa a la base de imagen por defecto
        // (0x400000); se traslada a la base real del módulo principal del juego y se leen allí
        // sólo los bytes del patrón. Devuelve null si no se pudo abrir el proceso; una lista
        // vacía si no hay firmas, el proceso actual no es de 64 bits o no coincide ninguna.
        public static List<string> BuscarAncladas(int pid, IList<Firma> ancladas)
        {
            if (IntPtr.Size != 8 || ancladas == null || ancladas.Count == 0) return new List<string>();

            IntPtr h = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, pid);
            if (h == IntPtr.Zero) return null;

            var encont = new List<string>();
            try
            {
                ulong baseMod = BaseModulo(h);
                if (baseMod == 0) return encont;

                // 512 bytes is enough because Parse rejects patterns longer than 512.
                byte[] chunk = new byte[512];
                foreach (var f in ancladas)
                {
                    if (f == null || f.Bytes == null || f.Bytes.Length == 0 || f.Direccion <= 0) continue;
                    long rel = f.Direccion - ImageBaseRef;
                    // Example: Direccion 0x401000 with the module at 0x7FF600000000 gives
                    // 0x7FF600001000. An address below 0x400000 is subtracted instead.
                    ulong addr = rel >= 0 ? baseMod + (ulong)rel : baseMod - (ulong)(-rel);
                    int n = f.Bytes.Length;
                    IntPtr leido;
                    bool ok = ReadProcessMemory(h, (IntPtr)(long)addr, chunk, (IntPtr)n, out leido);
                    // A short read counts as no match.
                    if (ok && (int)leido.ToInt64() >= n && Coincide(chunk, 0, f))
                        encont.Add(f.Nombre);
                }
            }
            catch { }
            finally { CloseHandle(h); }
            return encont;
        }

        private static ulong BaseModulo(IntPtr h)
        {
            try
            {
                IntPtr[] mods = new IntPtr[8];
                uint needed;
                // Only the first handle is used. That is the main module, and a larger process
                // simply fills the array partially.
                if (!EnumProcessModulesEx(h, mods, (uint)(IntPtr.Size * mods.Length), out needed, LIST_MODULES_ALL))
                    return 0;
                // If fewer bytes than one pointer came back, no module was listed.
                if ((ulong)needed < (ulong)IntPtr.Size) return 0;
                return (ulong)mods[0].ToInt64();
            }
            catch { return 0; }
        }

        private static bool Legible(uint p)
        {
            // 0xEE is the OR of the six readable protections above. PAGE_EXECUTE (0x10) on its own
            // is not readable.
            return (p & 0xEE) != 0;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORY_BASIC_INFORMATION
        {
            public IntPtr BaseAddress;
            public IntPtr AllocationBase;
            public uint AllocationProtect;
            public uint __alineado1;
            public IntPtr RegionSize;
            public uint State;
            public uint Protect;
            public uint Type;
            public uint __alineado2;
        }
    }
}
