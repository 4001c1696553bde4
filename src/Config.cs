using System.Collections.Generic;

namespace BelriNor
{
    // ===== Datos que publica la web del servidor (JavaScriptSerializer: campos públicos en minúscula) =====

    // launcher.json
    public class LauncherConfig
    {
        /// <summary>
        /// These defaults apply only when launcher.json omits the field. Readers still guard exe
        /// with ?? "Main.exe".
        /// </summary>
        public string name = "Mu Online", exe = "Main.exe", args, license;
        public string regPath = @"Software\Webzen\Mu\Config", userRegValue, iniFile;
        public string video, videoMd5, eventsUrl, webApi, playersUrl, accountApi, accountServer, newsUrl;
        public string guard2Host, guard2Version, guard2Pub;
        public string accent, background, character, mainLock;   // color de acento (#hex), imágenes, cerrojo del juego
        /// <summary>
        /// Omitted numbers read as 0 and omitted flags as false, so every feature flag is off
        /// unless the JSON sets it.
        /// </summary>
        public int guard2Port, maxInstances;
        public bool intro, guard2, guard2Tls, dep, closeOnPlay, defenderButton;
        public List<Link> links;
        public List<Social> socials;
        /// <summary>
        /// Lists stay null when absent. Readers of protect and guardBlock fall back to an empty
        /// list.
        /// </summary>
        public List<string> rail, resolutions, protect, guardBlock, guard2Files;
        public List<VoteSite> votes;
        public List<Requirement> requirements;
        public List<Language> languages;
        public List<IniOption> iniOptions;
        public List<int> alertLevels;
        public AutoLoginCfg autoLogin;
    }

    public class Link { public string text, url, icon; }
    public class Social { public string type, url; }
    public class VoteSite { public string name, url; public int hours; }
    public class Language { public string name, code; }
    public class Requirement { public string name, file, regKey, regValue, url, args; }
    public class AutoLoginCfg { public string file, section, user, pass, save; public bool quote; }
    public class IniOption { public string section, key, label, on, off; }

    // manifest.json: u = 1 se mantiene al día; u = 0 solo se baja si falta (o al reparar)
    public class Manifest
    {
        public int version;
        public List<FileEntry> files = new List<FileEntry>();
        public List<PatchNote> notes;
        public string pre;                   // parche anunciado
    }
    /// <summary>
    /// p is matched against the protect patterns and h against Util.Md5File of the local copy. Any
    /// u other than 1 makes CheckFiles report the file instead of downloading it.
    /// </summary>
    public class FileEntry { public string p, h; public long s; public int u; }
    public class PatchNote { public string tag, text; }
    public class PatchNotes { public int version; public List<PatchNote> items; }

    // aviso.json (404 = no hay aviso)
    public class LiveNotice
    {
        public long id, until, maintEnd;
        public string text, maintText;
        public bool maint;
        public List<NoticeItem> list;
    }
    public class NoticeItem { public long id, until; public string text; }

    // Noticias (cfg.newsUrl), la más nueva primero
    public class News { public string title, date, url, img; }
}
