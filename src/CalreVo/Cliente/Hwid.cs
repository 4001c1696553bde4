using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CalreVo.Cliente
{
    /// <summary>Identificador estable del equipo a partir del hardware
    /// (MachineGuid + serial de volumen).</summary>
    public static class Hardware
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetVolumeInformation(
            string raiz, StringBuilder nombreVol, int tamNombre,
            out uint serie, out uint maxComp, out uint flags,
            StringBuilder sistemaArch, int tamSistema);

        // MachineGuid vive en el HKLM de 64 bits, pero un proceso de 32 bits
        // (Launcher x86) lee por defecto la vista WOW6432Node. Forzamos la
        // vista de 64 bits para que TODOS los clientes generen el mismo HWID.
        public static string MachineGuid()
        {
            try
            {
                // The 64-bit view is forced whatever the process bitness, as the comment above
                // explains.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return (k == null ? null : k.GetValue("MachineGuid") as string) ?? "";
            }
            catch { return ""; }
        }

        public static uint VolumenSerie(string raiz)
        {
            try
            {
                uint serie, comp, flags;
                var nombre = new StringBuilder(261);
                var sis = new StringBuilder(261);
                if (GetVolumeInformation(raiz, nombre, nombre.Capacity,
                    out serie, out comp, out flags, sis, sis.Capacity))
                    return serie;
            }
            catch { }
            // Any failure yields 0, so Hwid still produces a value, just a different one.
            return 0;
        }

        // MAC de la primera interfaz activa que no sea loopback.
        public static string Mac()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(x => x.OperationalStatus == OperationalStatus.Up
                                && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(x => x.GetPhysicalAddress().ToString())
                    .FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";
            }
            catch { return ""; }
        }

        public static string Hwid()
        {
            // Only MachineGuid and the C: volume serial feed the ID. The MAC is not part of it.
            var baseIds = MachineGuid() + "|" + VolumenSerie("C:\\");
            byte[] h;
            using (var sha = SHA256.Create())
                h = sha.ComputeHash(Encoding.UTF8.GetBytes(baseIds));
            // Keeps the first 12 hex digits of the SHA-256, uppercase, grouped 4-4-4. For example,
            // "0A1B2C3D4E5F…" becomes "0A1B-2C3D-4E5F".
            var hex = BitConverter.ToString(h).Replace("-", "").Substring(0, 12).ToUpperInvariant();
            return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4);
        }
    }
}
