/*
 * Builds a modal dialog that reads the game's settings from the current user's registry key
 * (cfg.regPath), from the configured INI file and from Prefs, and writes them back when Guardar is
 * clicked. The constructor adds a section only when the config supplies data for it. Any control a
 * skipped section would have held stays null, and Save checks each one before using it. Optional
 * sections show an ID from Guard.PcId with a copy button, and offer a button that adds the game
 * folder as a Windows Defender exclusion through an elevated PowerShell call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BelriNor
{
    public class OptionsForm : Form
    {
        private readonly LauncherConfig cfg;
        private readonly string root;
        /// <summary>
        /// cRes, cLang, tUser, chRemember, chAlerts and the INI checkboxes exist only when their
        /// section is built. chWin, chSound, tVol and chMotion are always created.
        /// </summary>
        private ComboBox cRes, cLang;
        private CheckBox chWin, chSound;
        private TrackBar tVol;
        private readonly Prefs prefs;
        private CheckBox chAlerts, chRemember, chMotion;   // chMotion: animaciones del launcher
        private TextBox tUser;    // usuario guardado
        /// <summary>
        /// Each INI option is paired with its checkbox so that Save can write the option's on or
        /// off value without looking the option up again.
        /// </summary>
        private readonly List<KeyValuePair<IniOption, CheckBox>> iniChecks = new List<KeyValuePair<IniOption, CheckBox>>();

        // Colores del launcher
        private static readonly Color Bg = Color.FromArgb(14, 19, 29);
        private static readonly Color Fg = Color.FromArgb(242, 238, 230);
        private static readonly Color Muted = Color.FromArgb(154, 163, 181);
        private static readonly Color Field = Color.FromArgb(21, 27, 40);

        /// <summary>
        /// prefs is changed in place, and only by Save, so Cancel leaves it untouched. accent
        /// colors the Save button, and guard decides whether the ID section is shown.
        /// </summary>
        public OptionsForm(LauncherConfig cfg, string root, Color accent, Prefs prefs, bool guard)
        {
            this.cfg = cfg; this.root = root; this.prefs = prefs;
            Text = "Opciones del juego";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Bg; ForeColor = Fg; Font = new Font("Segoe UI", 10f);
            // Diseñado a 96 DPI; se escala según la pantalla
            AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;

            var pad = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, Padding = new Padding(22, 16, 22, 8) };
            Controls.Add(pad);

            RegistryKey rk = null;
            // CreateSubKey creates the key if it is missing. If it fails, rk stays null and every
            // read below falls back to its default through RegInt or the explicit null checks.
            try { rk = Registry.CurrentUser.CreateSubKey(cfg.regPath); } catch { }

            // Usuario predeterminado: el campo que verá el juego al entrar
            if (!string.IsNullOrEmpty(cfg.userRegValue))
            {
                Head(pad, "Cuenta");
                pad.Controls.Add(new Label { Text = "Usuario predeterminado", AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 4, 0, 2) });
                string saved = rk != null ? Convert.ToString(rk.GetValue(cfg.userRegValue, "")).Trim() : "";
                tUser = new TextBox { Width = 320, Text = saved, MaxLength = 10, BackColor = Field, ForeColor = Fg, BorderStyle = BorderStyle.FixedSingle };
                pad.Controls.Add(tUser);
                // Remember starts checked only when a saved user exists.
                chRemember = Check(pad, "Recordar mi usuario", saved != "");
                chRemember.CheckedChanged += delegate { tUser.Enabled = chRemember.Checked; };
                // With no saved user the box stays enabled even though Remember is unchecked, so a
                // first-time user can type. Typing any non-blank text then checks Remember through
                // the handler below.
                tUser.Enabled = chRemember.Checked || saved == "";
                tUser.TextChanged += delegate { if (tUser.Text.Trim() != "") chRemember.Checked = true; };
                pad.Controls.Add(new Label { Text = "Aparece ya escrito en la pantalla de login del juego. Solo el usuario: la contraseña nunca se guarda aquí.",
                    AutoSize = false, Size = new Size(360, 34), ForeColor = Muted, Font = new Font("Segoe UI", 8.5f) });
            }

            Head(pad, "Pantalla");
            if (cfg.resolutions != null && cfg.resolutions.Count > 0)
            {
                cRes = Combo(pad, "Resolución");
                foreach (string r in cfg.resolutions) cRes.Items.Add(r);
                // Resolution is stored as an index into cfg.resolutions and defaults to 1. An
                // out-of-range value falls back to 0: a stored 7 with four entries, or the default
                // 1 with a single entry.
                int idx = RegInt(rk, "Resolution", 1);
                cRes.SelectedIndex = (idx >= 0 && idx < cRes.Items.Count) ? idx : 0;
            }
            // A missing WindowMode value counts as 1, so the windowed box starts checked.
            chWin = Check(pad, "Jugar en ventana", RegInt(rk, "WindowMode", 1) == 1);

            if (cfg.languages != null && cfg.languages.Count > 0)
            {
                Head(pad, "Idioma");
                cLang = Combo(pad, "Idioma del juego");
                string cur = rk != null ? Convert.ToString(rk.GetValue("LangSelection", "")) : "";
                for (int i = 0; i < cfg.languages.Count; i++)
                {
                    cLang.Items.Add(cfg.languages[i].name);
                    // The comparison ignores case. If several codes match, the last one wins
                    // because the loop keeps going, and no match leaves index -1 for the fallback
                    // below.
                    if (string.Equals(cfg.languages[i].code, cur, StringComparison.OrdinalIgnoreCase)) cLang.SelectedIndex = i;
                }
                if (cLang.SelectedIndex < 0) cLang.SelectedIndex = 0;
            }

            Head(pad, "Sonido");
            // One checkbox stands for both MusicOnOFF and SoundOnOFF. It is checked if either
            // value is 1, and Save writes the same value to both.
            chSound = Check(pad, "Música y sonido activados", RegInt(rk, "MusicOnOFF", 1) == 1 || RegInt(rk, "SoundOnOFF", 1) == 1);
            var lvol = new Label { Text = "Volumen", AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 6, 0, 0) };
            pad.Controls.Add(lvol);
            tVol = new TrackBar { Minimum = 0, Maximum = 10, TickFrequency = 1, Width = 320, BackColor = Bg };
            // The value is clamped because assigning a TrackBar Value outside Minimum and Maximum
            // throws. A stored 15 shows as 10, and -3 shows as 0.
            tVol.Value = Math.Max(0, Math.Min(10, RegInt(rk, "VolumeLevel", 5)));
            pad.Controls.Add(tVol);

            // The key is closed here, and Save reopens it on its own.
            if (rk != null) rk.Close();

            // Opciones de gráficos escritas en la config del juego
            string iniPath = IniPath();
            // IniPath returns null when no file is configured or when resolving the path throws,
            // and in that case the section is skipped.
            if (cfg.iniOptions != null && cfg.iniOptions.Count > 0 && iniPath != null)
            {
                Head(pad, "Gráficos y juego");
                foreach (IniOption o in cfg.iniOptions)
                {
                    var sec = Util.ReadIni(iniPath, o.section);
                    // Each option reads its section again. A missing key leaves val null, which
                    // shows as unchecked whenever o.on is non-null.
                    string val; sec.TryGetValue(o.key, out val);
                    iniChecks.Add(new KeyValuePair<IniOption, CheckBox>(o,
                        Check(pad, o.label, val == o.on)));
                }
            }

            // Avisos de nivel: solo si el servidor tiene cuentas
            if (!string.IsNullOrEmpty(cfg.accountApi) && cfg.autoLogin != null)
            {
                Head(pad, "Avisos");
                // The alert levels are joined into text. For example, [100, 200, 400] becomes
                // "100, 200, 400", and a null list gives an empty string.
                string niveles = string.Join(", ",
                    (cfg.alertLevels ?? new List<int>()).ConvertAll(delegate (int i) { return i.ToString(); }).ToArray());
                chAlerts = Check(pad, "Avisarme al llegar a nivel " + niveles + " y al hacer reset",
                    prefs.alerts);
            }

            Head(pad, "Launcher");
            chMotion = Check(pad, "Animaciones del launcher (fondo animado y partículas)", prefs.motion);
            pad.Controls.Add(new Label { Text = "Desactívalo si tu PC va justo: el fondo se queda quieto.",
                AutoSize = true, ForeColor = Muted, Font = new Font("Segoe UI", 8.5f) });

            if (guard)
            {
                Head(pad, "CalreVo");
                pad.Controls.Add(new Label {
                    Text = "Protección activa. Si el soporte del servidor te pide tu ID de equipo, es este:",
                    AutoSize = false, Size = new Size(360, 36), ForeColor = Muted, Font = new Font("Segoe UI", 8.5f) });
                var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = false, Margin = new Padding(0) };
                // The same id string is shown in the label and captured by the copy handler.
                string id = Guard.PcId();
                var lid = new Label { Text = id, AutoSize = true, ForeColor = Fg,
                    Font = new Font("Consolas", 13f, FontStyle.Bold), Margin = new Padding(0, 6, 12, 0) };
                row.Controls.Add(lid);
                var copy = new Button { Text = "Copiar", Width = 90, Height = 30,
                    FlatStyle = FlatStyle.Flat, BackColor = Field, ForeColor = Fg };
                copy.FlatAppearance.BorderColor = Color.FromArgb(45, 59, 82);
                // Clipboard access can throw, for example when another process holds the
                // clipboard. The exception is swallowed and the button keeps its "Copiar" text.
                copy.Click += delegate { try { Clipboard.SetText(id); copy.Text = "✔ Copiado"; } catch { } };
                row.Controls.Add(copy);
                pad.Controls.Add(row);
            }

            if (cfg.defenderButton)
            {
                Head(pad, "Antivirus");
                var da = new Label
                {
                    Text = "Si Windows Defender borra o bloquea archivos del juego, puedes excluir esta carpeta. " +
                           "Hazlo solo si confías en este servidor.",
                    AutoSize = false, Size = new Size(360, 40),
                    ForeColor = Muted, Font = new Font("Segoe UI", 8.5f)
                };
                pad.Controls.Add(da);
                var dbtn = new Button
                {
                    Text = "Excluir la carpeta del juego en Windows Defender",
                    Width = 360, Height = 32,
                    FlatStyle = FlatStyle.Flat, BackColor = Field, ForeColor = Fg
                };
                dbtn.FlatAppearance.BorderColor = Color.FromArgb(45, 59, 82);
                dbtn.Click += delegate { ExcludeDefender(); };
                pad.Controls.Add(dbtn);
            }

            // With right-to-left flow, the first button added (Guardar) sits at the far right.
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
                Height = 58, Padding = new Padding(16, 10, 16, 10), BackColor = Color.FromArgb(10, 14, 20) };
            var ok = new Button { Text = "Guardar", Width = 120, Height = 36, FlatStyle = FlatStyle.Flat,
                BackColor = accent, ForeColor = Color.FromArgb(20, 14, 2), Font = new Font("Segoe UI Semibold", 10f) };
            ok.FlatAppearance.BorderSize = 0;
            // Save runs before DialogResult is set. If saving fails, Save shows its own warning
            // and the dialog still closes with OK.
            ok.Click += delegate { Save(); DialogResult = DialogResult.OK; };
            var cancel = new Button { Text = "Cancelar", Width = 110, Height = 36, FlatStyle = FlatStyle.Flat,
                BackColor = Field, ForeColor = Fg, DialogResult = DialogResult.Cancel };
            cancel.FlatAppearance.BorderColor = Color.FromArgb(45, 59, 82);
            bar.Controls.Add(ok); bar.Controls.Add(cancel);
            Controls.Add(bar);
            AcceptButton = ok; CancelButton = cancel;
            // Alto según los grupos que aparecen
            ClientSize = new Size(420, Math.Min(640, 150 + pad.Controls.Count * 34));
        }

        private string IniPath()
        {
            // Any exception from Util.SafeLocal is turned into null, the same result as having no
            // INI file configured.
            try { return string.IsNullOrEmpty(cfg.iniFile) ? null : Util.SafeLocal(root, cfg.iniFile); }
            catch { return null; }
        }

        private static int RegInt(RegistryKey k, string name, int def)
        {
            // GetValue returns def when the value is missing, and a value that Convert.ToInt32
            // cannot parse throws, which also yields def.
            try { return k == null ? def : Convert.ToInt32(k.GetValue(name, def)); }
            catch { return def; }
        }

        private void Head(Control p, string t)
        {
            p.Controls.Add(new Label { Text = t.ToUpperInvariant(), AutoSize = true, ForeColor = Color.FromArgb(245, 183, 59),
                Font = new Font("Segoe UI Semibold", 9f), Margin = new Padding(0, 14, 0, 4) });
        }

        private ComboBox Combo(Control p, string label)
        {
            p.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 4, 0, 2) });
            // DropDownList allows only listed items, so once an item is selected, SelectedIndex
            // stays within the list that Save indexes.
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320, FlatStyle = FlatStyle.Flat, BackColor = Field, ForeColor = Fg };
            p.Controls.Add(cb);
            return cb;
        }

        private CheckBox Check(Control p, string label, bool on)
        {
            var c = new CheckBox { Text = label, Checked = on, AutoSize = true, ForeColor = Fg, Margin = new Padding(0, 4, 0, 2) };
            p.Controls.Add(c);
            return c;
        }

        // Añade la exclusión con Add-MpPreference, tras confirmarlo el usuario y con elevación.
        private void ExcludeDefender()
        {
            // The user confirms first. The folder path is then quoted for PowerShell and the
            // command runs elevated.
            string msg = "Vas a pedir a Windows Defender que NO analice esta carpeta:\n\n" + root +
                         "\n\nEl resto del PC sigue protegido. Hazlo solo si el antivirus da problemas con el juego " +
                         "y confías en este servidor.\n\n¿Seguir?";
            if (MessageBox.Show(this, msg, "Windows Defender", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                // PowerShell treats the straight quote and the typographic single quotes U+2018 to
                // U+201B as delimiters inside a single-quoted string, so each one is doubled to
                // make it literal. For example, C:\Games\It's becomes C:\Games\It''s.
                string safe = root.Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
                    .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B");
                // The runas verb only works when UseShellExecute is true, and it makes Windows
                // show the elevation prompt.
                var psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -WindowStyle Hidden -Command \"Add-MpPreference -ExclusionPath '" + safe + "'\"")
                { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
                var pr = Process.Start(psi);
                // The call blocks until PowerShell exits, and exit code 0 is reported as success.
                pr.WaitForExit();
                MessageBox.Show(this, pr.ExitCode == 0
                    ? "Listo: la carpeta del juego está excluida."
                    : "Windows no aceptó el cambio (¿Defender está desactivado o lo gestiona otro antivirus?).",
                    "Windows Defender");
            }
            catch (System.ComponentModel.Win32Exception) { /* UAC cancelado */ }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Windows Defender"); }
        }

        private void Save()
        {
            // These two Prefs fields change even if the registry or INI writes below fail.
            if (chAlerts != null) prefs.alerts = chAlerts.Checked;
            if (chMotion != null) prefs.motion = chMotion.Checked;
            try
            {
                // The registry is written first and the INI second, so a registry exception skips
                // all INI writes and goes straight to the warning.
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(cfg.regPath))
                {
                    if (tUser != null)
                    {
                        string u = tUser.Text.Trim();
                        // A blank name, or Remember unchecked, removes the value. Passing false to
                        // DeleteValue avoids an exception when the value is already missing.
                        if (chRemember.Checked && u != "") rk.SetValue(cfg.userRegValue, u, RegistryValueKind.String);
                        else rk.DeleteValue(cfg.userRegValue, false);
                    }
                    if (cRes != null) rk.SetValue("Resolution", cRes.SelectedIndex, RegistryValueKind.DWord);
                    rk.SetValue("WindowMode", chWin.Checked ? 1 : 0, RegistryValueKind.DWord);
                    // The combo items were added in the same order as cfg.languages, so
                    // SelectedIndex indexes that list directly.
                    if (cLang != null) rk.SetValue("LangSelection", cfg.languages[cLang.SelectedIndex].code, RegistryValueKind.String);
                    rk.SetValue("MusicOnOFF", chSound.Checked ? 1 : 0, RegistryValueKind.DWord);
                    rk.SetValue("SoundOnOFF", chSound.Checked ? 1 : 0, RegistryValueKind.DWord);
                    rk.SetValue("VolumeLevel", tVol.Value, RegistryValueKind.DWord);
                }
                string iniPath = IniPath();
                // INI values are written only to an existing file, one WriteIni call per option,
                // using the option's on or off string.
                if (iniPath != null && File.Exists(iniPath))
                    foreach (KeyValuePair<IniOption, CheckBox> kv in iniChecks)
                        Util.WriteIni(iniPath, kv.Key.section, kv.Key.key, kv.Value.Checked ? kv.Key.on : kv.Key.off);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se pudieron guardar las opciones:\n" + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
