/*
 * Groups the LauncherForm partial class's nested record types, fixed colors and lookup tables in
 * one place. The records only carry data and have no behavior. PROCESSENTRY32W mirrors the Win32
 * wide-character process snapshot entry so it can be marshaled to and from native calls. Proc is a
 * small managed record for a process id, its parent id and its executable name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BelriNor
{
    public partial class LauncherForm : Form
    {
        // ===== Pestañas del rail =====
        private class RailItem { public string group, icon, social, tip; public Action click; public int badge; }
        // ===== Colores que no dependen del tema =====
        private static readonly Color CMaint = Color.FromArgb(255, 122, 61);  // trabajos / mantenimiento
        /// <summary>
        /// These colors are fixed, while the other launcher colors come from the active theme.
        /// </summary>
        private static readonly Color CErr = Color.FromArgb(255, 107, 94);  // errores
        private static readonly Color TextSoft = Color.FromArgb(222, 227, 236);
        private static readonly Color TextDim = Color.FromArgb(188, 196, 210);

        // Redes del servidor (social.*): nombre para mostrar
        private static readonly Dictionary<string, string> SocialNames = new Dictionary<string, string> {
            { "whatsapp","WhatsApp" }, { "discord","Discord" }, { "tiktok","TikTok" }, { "facebook","Facebook" },
            { "youtube","YouTube" }, { "instagram","Instagram" }, { "telegram","Telegram" } };

        // Un glifo por nombre; se prueba primero la fuente Segoe MDL2 Assets y, si no está, la de emergencia
        private static readonly bool Mdl2 = HasFont("Segoe MDL2 Assets");
        /// <summary>
        /// In each array, element 0 is the glyph used when Mdl2 is true and element 1 is the
        /// fallback. "bell" and "bellon" share element 0 and differ only in element 1.
        /// </summary>
        private static readonly Dictionary<string, string[]> Glyphs = new Dictionary<string, string[]> {
            { "settings", new string[] { "\uE713", "⚙" } }, { "repair", new string[] { "\uE90F", "⚒" } },
            { "web", new string[] { "\uE774", "◎" } }, { "user", new string[] { "\uE8FA", "☺" } },
            { "shop", new string[] { "\uE7BF", "▣" } }, { "rank", new string[] { "\uE734", "★" } },
            { "download", new string[] { "\uE896", "⇩" } }, { "info", new string[] { "\uE946", "ℹ" } },
            { "link", new string[] { "\uE71B", "↗" } }, { "bell", new string[] { "\uEA8F", "♪" } },
            { "bellon", new string[] { "\uEA8F", "♫" } }
        };

        /// <summary>
        /// Ordered Sunday first, the same order as System.DayOfWeek values 0 to 6.
        /// </summary>
        private static readonly string[] Days = { "dom", "lun", "mar", "mié", "jue", "vie", "sáb" };

        private class Particle { public float x, y, z, ph, a; }
        private class EvInfo { public string id, name; public int open, dur; public long offset; public double left0; public long at; }
        private class EvView { public string id, name, sub; public double left; public int st; }
        private class BellItem { public string tag, text, sub; public Color c; }
        private class TopRow { public string name, cls; public int level, resets; }
        /// <summary>
        /// The list and string fields start out as empty instances, and topKind starts as "resets",
        /// so a new SrvInfo has no null collections or strings.
        /// </summary>
        private class SrvInfo
        {
            public int online, peak, members;
            public List<int> hist = new List<int>();
            public string time = "", guild = "", master = "";
            public string topKind = "resets";
            public List<TopRow> top = new List<TopRow>();
        }
        private class CharInfo
        {
            public string name, cls, err;
            public int level, resets;
            public bool online;
        }

        /// <summary>
        /// Sequential layout with a Unicode charset matches the native wide-character struct, and
        /// szExeFile is marshaled as a fixed 260-character buffer. Native callers require dwSize to
        /// hold the marshaled struct size before the first call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32W
        {
            public uint dwSize, cntUsage, th32ProcessID;
            /// <summary>
            /// IntPtr keeps this field pointer-sized, so the struct size is correct in both 32-bit
            /// and 64-bit processes.
            /// </summary>
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID, cntThreads, th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }
        private struct Proc { public int pid, ppid; public string exe; }
    }
}
