using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BelriNor
{
    /// <summary>
    /// Public fields rather than properties; JavaScriptSerializer reads and writes public fields.
    /// </summary>
    public class Account { public string alias, user, pass; }

    /// <summary>
    /// Field initializers act as defaults whenever saved data lacks that member.
    /// </summary>
    public class Prefs
    {
        public bool shortcutAsked;           // ya se le preguntó por el acceso directo
        public bool alerts = true;           // avisos de nivel / reset
        public bool motion = true;           // animaciones del launcher (fondo animado + partículas)
        public List<string> bells = new List<string>();
        public List<string> follow = new List<string>();
        public Dictionary<string, long> voted = new Dictionary<string, long>();   // último voto por sitio
        public long lastNotice;              // id del aviso visto
        public int notesSeen;                // versión de las novedades ya vistas
    }
}
