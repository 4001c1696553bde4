/*
 * Handles the launcher window's mouse input, periodic housekeeping, prerequisite checks and
 * installs, game launch with file protection and auto-login, and account level tracking. Mouse
 * handlers turn device coordinates into logical ones and hit-test the zones list, which paint
 * methods such as PaintShortcutChip and PillAccent fill while drawing, so clicks only reach what
 * was last drawn. InitTick loads accounts and prefs and starts a two-second timer. On each tick,
 * Tick prunes exited games, restores the login ini and starts network refreshes whose next*
 * timestamps have come due. StartGame may first hand off to GuardRun or Protect. Protect calls
 * StartGame again once its check passes. Background threads pass their results back through Ui.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BelriNor
{
    public partial class LauncherForm : Form
    {
        // ============================================================
        //  RATÓN
        // ============================================================
        private Point Logical(Point p)
        {
            // Divides by the scale factor S so window pixels land in the logical space where zone
            // rectangles live; with S = 1.5, (300, 150) becomes (200, 100), truncated toward zero.
            return new Point((int)(p.X / S), (int)(p.Y / S));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            Point lp = Logical(e.Location);
            Zone found = null;
            // No break: the last matching zone in list order wins, so a zone added later while
            // painting takes precedence over an overlapping earlier one.
            foreach (Zone z in zones)
                if (z.r.Contains(lp)) found = z;
            // The cursor is only reassigned when the hovered zone actually changes, not on every
            // move.
            if (found != hover)
            {
                hover = found;
                Cursor = found != null ? Cursors.Hand : Cursors.Default;
            }
            if (prefs.motion)
            {
                // Parallax offset: the pointer across 0..W maps to a shift from +11 to -11 on X,
                // and across 0..H to +7 to -7 on Y; at the centre both are 0, and lp.X = W gives
                // -(1 - 0.5) * 22 = -11.
                tx = -(lp.X / (float)W - 0.5f) * 22f;
                ty = -(lp.Y / (float)H - 0.5f) * 14f;
            }
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            // Leaving the window clears hover and recentres the parallax offset.
            hover = null; tx = ty = 0f;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            Point lp = Logical(e.Location);
            // Presses over any zone are left to OnMouseUp so buttons get clicks instead of
            // starting a window drag.
            foreach (Zone z in zones)
                if (z.r.Contains(lp)) return; // sobre un botón
            // Capture is released first so the message that follows lets the system move the
            // borderless window with the pointer.
            ReleaseCapture();
            SendMessage(Handle, 0xA1, 2, 0); // arrastrar
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            Point lp = Logical(e.Location);
            Zone hit = null;
            foreach (Zone z in zones)
                if (z.r.Contains(lp)) hit = z;
            // Zones registered with a null click are hit-tested but do nothing on release.
            if (hit != null && hit.click != null)
                hit.click();
        }

        private bool Pro
        {
            get { return IsPro(lic); }
        }

        private static bool IsPro(LicenseInfo li)
        {
            // Null-safe: no license info counts as not Pro.
            return li != null && li.IsPro;
        }

        // ============================================================
        //  TICK PERIÓDICO
        // ============================================================
        private void InitTick()
        {
            // Accounts and prefs must be loaded before the timer starts, because Tick and painting
            // read both.
            accounts = Store.LoadAccounts(dataDir);
            prefs = Store.LoadPrefs(dataDir);
            tick = new System.Windows.Forms.Timer();
            // Every scheduled refresh in Tick is checked on this 2000 ms cadence, so due times
            // such as nextEvents can fire up to two seconds late.
            tick.Interval = 2000;
            tick.Tick += delegate { Tick(); };
            tick.Start();
            // Closing is routed through GuardClosing, which receives the event args before the
            // form goes away.
            FormClosing += delegate(object s, FormClosingEventArgs e) { GuardClosing(e); };
            FormClosed += delegate
            {
                // Puts back any ini that auto-login rewrote, so the account written by StartGame
                // does not stay in the client's file.
                RestoreIni();
                // g2 is cleared and g2Parar set before Fin runs, so other code checking these
                // fields already sees the shutdown; exceptions from Fin are swallowed.
                if (g2 != null) { var gf = g2; g2 = null; g2Parar = true; try { gf.Fin(); } catch { } }
                // The tray icon exists only after the first Windows notification, hence the null
                // check.
                if (tray != null)
                {
                    tray.Visible = false;
                    tray.Dispose();
                }
            };
        }

        private void Tick()
        {
            // Counted before pruning so the repaint check below can tell whether any game exited;
            // a process whose HasExited throws is treated as gone.
            int was = instances.Count;
            instances.RemoveAll(delegate(Instance i) { try { return i.p.HasExited; } catch { return true; } });
            // The ini is restored when the three-minute deadline set in StartGame passes, or as
            // soon as no running instance was launched with an account, whichever comes first.
            if (iniBackup != null &&
                (DateTime.Now >= iniRestoreAt || !instances.Exists(delegate(Instance i) { return i.acc != null; })))
                RestoreIni();
            // Repaints while visible if the instance count changed, or until three seconds after
            // launchLock; a launch at time t sets launchLock to t + 8 s, so repaints run until t +
            // 11 s.
            if (Visible && (instances.Count != was || DateTime.Now < launchLock.AddSeconds(3)))
                Invalidate();
            if (HasEvents && DateTime.Now >= nextEvents) FetchEvents();
            if (Pro && DateTime.Now >= nextNotice) FetchNotice();
            CheckBells();
            if (HasServerPanel && DateTime.Now >= nextSrv)
            {
                // The server panel is only fetched while its tab is showing or when nothing has
                // been fetched yet.
                if (sideTab == "srv" || srv == null)
                    FetchServer();
            }
            if (HasFollow && prefs.follow.Count > 0 && DateTime.Now >= nextChars) FetchChars();
            CheckVotes();
            GuardTick();
            Guard2Tick();
            VigiaJuegos();
            if (Pro && DateTime.Now >= nextLevels && !string.IsNullOrEmpty(cfg.accountApi) && accounts.Count > 0)
            {
                // Si el juego está abierto, refrescar cada 2 min.
                // Si no hay nada abierto y la ventana oculta, no gastamos la petición nunca.
                if (instances.Count > 0 || Visible)
                {
                    // nextLevels is moved ahead before the request starts, so a slow request is
                    // not started again on the next tick; with no game open but the window visible
                    // the interval is ten minutes.
                    nextLevels = DateTime.Now.AddSeconds(instances.Count > 0 ? 120 : 600);
                    RefreshLevels();
                }
            }
        }

        // ============================================================
        //  REQUISITOS (.NET, visual c++, directx…)
        //  Se comprueban en segundo plano (toca el registro, que es lento).
        // ============================================================
        private void CheckRequirements()
        {
            // Builds a local list and swaps it into missing on the UI side, so painting never sees
            // a half-filled list.
            List<Requirement> miss = new List<Requirement>();
            // A null requirements list means nothing is missing.
            foreach (Requirement r in (cfg.requirements ?? new List<Requirement>()))
                if (!ReqOk(r)) miss.Add(r);
            Ui(delegate { missing = miss; Invalidate(); });
        }

        private bool ReqOk(Requirement r)
        {
            // any records whether the requirement names any criterion; one matching criterion is
            // enough to pass.
            bool any = false;
            // 1) Por fichero de sistema
            if (!string.IsNullOrEmpty(r.file))
            {
                any = true;
                string sys32 = Environment.SystemDirectory;
                string syswow = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
                // Looks in the client root first, then the 32-bit system folder, then the system
                // directory.
                if (File.Exists(Path.Combine(root, r.file)) ||
                    File.Exists(Path.Combine(syswow, r.file)) ||
                    File.Exists(Path.Combine(sys32, r.file))) return true;
            }
            // 2) Por registro (vista de 32 y de 64 bits)
            if (!string.IsNullOrEmpty(r.regKey))
            {
                any = true;
                // Both registry views are tried because the key may be registered under either
                // one.
                foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
                {
                    try
                    {
                        using (RegistryKey hm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                        using (RegistryKey k = hm.OpenSubKey(r.regKey))
                        {
                            // When regValue is empty the value name "Installed" is read; only a
                            // value converting to integer 1 passes, and a value that fails to
                            // convert throws into the catch, so that view counts as absent.
                            object v = k == null ? null : k.GetValue(string.IsNullOrEmpty(r.regValue) ? "Installed" : r.regValue);
                            if (v != null && Convert.ToInt32(v) == 1) return true;
                        }
                    }
                    catch { }
                }
            }
            // For example, a requirement with a file that is found nowhere and no regKey ends with
            // any = true and returns false, so it is listed as missing.
            return !any; // sin criterios => no lo damos por falta
        }

        private void InstallRequirement(Requirement r)
        {
            // reqBusy works both as the busy guard and as the name shown while installing;
            // ChipShown also reads it.
            if (reqBusy != null) return; // ya hay una instalación en marcha
            // Only https URLs are downloaded; anything else just shows a message.
            if (string.IsNullOrEmpty(r.url) || !r.url.StartsWith("https://"))
            {
                MessageBox.Show(this, "No hay instalador configurado para " + r.name + ".", cfg.name);
                return;
            }
            if (MessageBox.Show(this, "Falta " + r.name + ", necesario para el juego.\n\nSe descargará el instalador OFICIAL de Microsoft y Windows te pedirá permiso para instalarlo. ¿Seguir?",
                    cfg.name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // Set on the UI thread before the worker starts, so a second click meets the guard
            // above.
            reqBusy = r.name;
            Invalidate();
            new Thread(delegate()
            {
                // Process.Start raises Win32Exception when the elevation prompt is declined, and
                // that case is reported as a cancelled install rather than a raw error.
                string err = null;
                try
                {
                    string tmp = Path.Combine(Path.GetTempPath(), "BelriNor");
                    Directory.CreateDirectory(tmp);
                    // The file name comes from the URL's hash, so the same URL reuses the same
                    // temp path.
                    string dest = Path.Combine(tmp, "instalador-" + Math.Abs(r.url.GetHashCode()) + ".exe");
                    using (WebClient wc = Util.Web()) wc.DownloadFile(r.url, dest);
                    // The download is only run if Authenticode.IsMicrosoft accepts it; otherwise
                    // it is deleted and the thrown message reaches the user through the general
                    // catch.
                    if (!Authenticode.IsMicrosoft(dest))
                    {
                        File.Delete(dest);
                        throw new Exception("El instalador descargado no está firmado por Microsoft. Por seguridad no se ejecuta.");
                    }
                    ProcessStartInfo si = new ProcessStartInfo(dest, r.args ?? "");
                    // The runas verb only takes effect with UseShellExecute set to true, as on the
                    // next line.
                    si.Verb = "runas";                 // pide permisos de administrador
                    si.UseShellExecute = true;
                    Process p = Process.Start(si);
                    // Waits for the installer so the temp file can be deleted and the recheck
                    // below sees the result.
                    p.WaitForExit();
                    try { File.Delete(dest); } catch { }
                }
                catch (System.ComponentModel.Win32Exception) { err = "Instalación cancelada."; }
                catch (Exception ex) { err = ex.Message; }
                Ui(delegate()
                {
                    // reqBusy is cleared on every outcome, and requirements are checked again on a
                    // new background thread.
                    reqBusy = null;
                    if (err != null) MessageBox.Show(this, err, cfg.name, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    // Al volver, comprobamos otra vez qué falta.
                    new Thread(CheckRequirements) { IsBackground = true }.Start();
                });
            }) { IsBackground = true }.Start();
        }

        private static void AddDep(string exe)
        {
            // Writes to the current user's AppCompatFlags Layers key, keyed by the full exe path,
            // so no admin rights are needed.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
            {
                string cur = (k.GetValue(exe) as string ?? "").Trim();
                // Idempotent: if the flag is already present, the value is left untouched.
                if (cur.IndexOf("DisableNXShowUI", StringComparison.OrdinalIgnoreCase) >= 0) return;
                // Existing flags are kept and the "~" prefix is added only if absent: "" becomes
                // "~ DisableNXShowUI", and "X" becomes "~ X DisableNXShowUI".
                cur = cur == "" ? "~ DisableNXShowUI" : (cur.StartsWith("~") ? cur : "~ " + cur) + " DisableNXShowUI";
                k.SetValue(exe, cur);
            }
        }

        // ============================================================
        //  PROTECCIÓN
        //  Antes de arrancar comprobamos los archivos del juego y, si alguno
        //  está cambiado o falta, se repara.
        // ============================================================
        // Una orden de cada vez: arrancar y reparar a la vez liaría.
        private bool CanLaunch()
        {
            // Allowed only from Ready or Error, which also blocks launches while Protect holds the
            // Busy state, and not before the 8 s launchLock cooldown set by StartGame has passed.
            return (state == St.Ready || state == St.Error) && DateTime.Now >= launchLock;
        }

        private void Protect(Account a)
        {
            // Manifest and patterns are captured on the UI thread before the worker starts, so the
            // thread does not read fields that may change meanwhile.
            Manifest man = lastMan;
            var pats = GuardPatterns(false);
            SetState(St.Busy, "Comprobando los archivos del juego…", "Protección del cliente");
            new Thread(delegate()
            {
                int rep = 0; string err = null;
                // CheckFiles returns null on success or an error text, and reports the number of
                // repaired files in rep; any exception becomes the error text.
                try { err = CheckFiles(man, pats, out rep); }
                catch (Exception ex) { err = ex.Message; }
                Ui(delegate()
                {
                    // SetState gets the texts with Ready even on failure; the state is forced to
                    // Error just below so the message stays but launching stops.
                    SetState(St.Ready, err == null ? "El cliente está al día." : "Archivo del juego modificado",
                           err == null ? ("Versión " + man.version)
                                       : (err + ": no se pudo reparar. Pulsa Reparar o descarga el cliente otra vez."));
                    // Repairs are announced and reported even when a later file could not be
                    // fixed.
                    if (rep > 0)
                    {
                        Toast(rep == 1 ? "Protección: se reparó 1 archivo modificado"
                                       : ("Protección: se repararon " + rep + " archivos modificados"));
                        Report(man.version, 0, null, null, rep);
                    }
                    if (err != null) { state = St.Error; Invalidate(); return; }
                    // protectOk lets the StartGame call right after this skip the Protect branch.
                    protectOk = true;
                    StartGame(a);
                });
            }) { IsBackground = true }.Start();
        }

        private void StartGame(Account a)
        {
            // When protection is due, the first call hands off to Protect, which sets protectOk
            // and calls StartGame again; guardOk gates GuardRun in the same way.
            if (!CanLaunch()) return;

            // Con guardián 2.0, este servidor manda su propio número de ventanas.
            int g2v = GuardOn ? Guard2Ventanas() : 0;

            // Solo juegos reales: si uno se cerró solo, se quita de la lista.
            instances.RemoveAll(delegate(Instance i) { try { return i.p.HasExited; } catch { return true; } });

            // Con el guardián, el tope sale del servidor y no se puede cambiar.
            if (g2v > 0 && instances.Count >= g2v)
            {
                // Reached when running games already fill the guard's window cap; this check comes
                // before GuardRun, so the guard is not run when nothing more may open.
                MessageBox.Show(this, "Este servidor permite " + g2v + (g2v == 1 ? " ventana" : " ventanas")
                        + " del juego a la vez por PC.\n\nCierra una para abrir otra.", cfg.name,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The guard check takes the place of file protection; the Protect branch below
            // requires GuardOn to be false.
            if (GuardOn && !guardOk) { GuardRun(a); return; }

            // Protección: antes de arrancar comprobamos que los archivos estén
            // limpios. Si faltan o están cambiados, se reparan.
            if (!GuardOn && Pro && cfg.protect != null && cfg.protect.Count > 0 && lastMan != null && !protectOk)
            { Protect(a); return; }
            protectOk = false;     // cada vez, a comprobar de nuevo
            guardOk = false;       // el guardián 2.0 ya se corrió para esta partida

            string exe = ExePath();
            // When DoorActive is true, DoorPath replaces the normal executable and the process is
            // later started without the shell.
            bool door = DoorActive();
            if (door) exe = DoorPath();
            if (!File.Exists(exe))
            {
                MessageBox.Show(this, "No encuentro " + cfg.exe + " en la carpeta del cliente.\nUsa \"Reparar\" o descarga el cliente completo.",
                    cfg.name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Without Pro the cap is one game; with Pro it is cfg.maxInstances, at least 1, and
            // lowered to the guard's cap if that is smaller: maxInstances 4 with a guard cap of 2
            // gives 2, and maxInstances 0 gives 1.
            int mx = Pro ? Math.Max(1, cfg.maxInstances) : 1;
            int g2cap = GuardOn ? Guard2Ventanas() : 0;   // el guardián manda el límite
            if (g2cap > 0 && g2cap < mx) mx = g2cap;
            if (instances.Count >= mx)
            {
                MessageBox.Show(this, "Ya tienes " + instances.Count + " juego(s) abierto(s). El máximo es " + mx + ".",
                    cfg.name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Only the first missing requirement is named, and the player may launch anyway.
            if (missing.Count > 0)
            {
                DialogResult d = MessageBox.Show(this, "Falta " + missing[0].name + ". Sin él el juego puede no abrir.\n¿Jugar igualmente?",
                    cfg.name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (d != DialogResult.Yes) return;
            }
            // Failures writing the compatibility flag are ignored so they never block a launch.
            if (cfg.dep)
                try { AddDep(exe); } catch { }
            // Pasamos la cuenta al cliente según la configuración (autoLogin).
            string iniFile;
            Func<string, string> v;
            // Auto-login only happens when launching for a specific account and the config defines
            // where to write it.
            if (a != null && cfg.autoLogin != null)
            {
                try
                {
                    AutoLoginCfg lg = cfg.autoLogin;
                    iniFile = Util.SafeLocal(root, lg.file);
                    if (iniBackup == null)   // guardamos lo original una sola vez
                    {
                        // The backup keeps the file as it was before the first write; later
                        // launches overwrite the same file without replacing it, so RestoreIni
                        // brings back the content from before the launcher touched it, or deletes
                        // the file if none existed.
                        iniPath = iniFile;
                        iniHad = File.Exists(iniFile);
                        iniBackup = iniHad ? File.ReadAllBytes(iniFile) : new byte[0];
                    }
                    // With quote set, values are wrapped in double quotes as-is, with no escaping.
                    v = delegate(string s) { return lg.quote ? ("\"" + s + "\"") : s; };
                    Util.WriteIni(iniFile, lg.section, lg.user, v(a.user));
                    Util.WriteIni(iniFile, lg.section, lg.pass, v(a.pass));
                    if (!string.IsNullOrEmpty(lg.save)) Util.WriteIni(iniFile, lg.section, lg.save, "1");
                    // Each launch with an account pushes the deadline three minutes ahead, and
                    // Tick restores the file once it passes.
                    iniRestoreAt = DateTime.Now.AddMinutes(3);   // por si el juego no se abre
                }
                catch (Exception ex)
                {
                    // On failure nothing is launched; a backup already taken stays, and Tick
                    // restores it later.
                    MessageBox.Show(this, "No se pudo preparar la cuenta: " + ex.Message, cfg.name);
                    return;
                }
            }
            try
            {
                // The shell is not used when the alternate door executable is active.
                Process p = Process.Start(new ProcessStartInfo(exe, cfg.args ?? "")
                {
                    WorkingDirectory = root,
                    UseShellExecute = !door
                });
                instances.Add(new Instance { p = p, acc = a });
                VigiaJuegos();
                // g2Lanzado records that a game was launched while the g2 object is active.
                if (g2 != null) g2Lanzado = true;
                // This value drives both CanLaunch and the repaint window in Tick.
                launchLock = DateTime.Now.AddSeconds(8);   // enfriamiento del botón
                if (splash != null && p != null) splash.Track(p);
                nextGuard = DateTime.Now.AddSeconds(3);
                // The launcher only closes when closeOnPlay is set, no account was used and
                // nothing needs it to stay (Pro auto-login with saved accounts, or the guard);
                // otherwise it minimizes.
                bool stay = (Pro && cfg.autoLogin != null && accounts.Count > 0) || GuardOn;
                if (cfg.closeOnPlay && !stay && a == null)
                    Close();
                else
                    WindowState = FormWindowState.Minimized;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se pudo abrir el juego:\n" + ex.Message, cfg.name,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void RestoreIni()
        {
            if (iniBackup == null) return;
            try
            {
                // If no file existed before, the one created for auto-login is deleted instead.
                if (iniHad) File.WriteAllBytes(iniPath, iniBackup);
                else if (File.Exists(iniPath)) File.Delete(iniPath);
                iniBackup = null;   // si falla, se reintenta en el siguiente Tick
            }
            catch { }
        }

        // ============================================================
        //  VARIOS
        // ============================================================
        private void ShowGame(Instance i)
        {
            try
            {
                // Refresh is needed because Process caches MainWindowHandle, which may not have
                // existed when first read; any failure is ignored.
                i.p.Refresh();
                ShowWindow(i.p.MainWindowHandle, 9);
                SetForegroundWindow(i.p.MainWindowHandle);
            }
            catch { }
        }

        private Instance InstanceOf(Account a)
        {
            // Matches by reference; passing null returns the first instance launched without an
            // account.
            foreach (Instance i in instances) if (i.acc == a) return i;
            return null;
        }

        // Aviso: en la barra de avisos Y emergente en Windows (se ve aunque estés en otra pestaña).
        private void Notify(string title, string text)
        {
            Toast(title + "  " + text);
            NotifyWin(title, text);
        }

        private void NotifyWin(string title, string text)
        {
            try
            {
                // The tray icon is created once, on first use, and reused afterward.
                if (tray == null)
                {
                    tray = new NotifyIcon();
                    tray.Icon = this.Icon;
                    // Cut to 60 characters to stay within the NotifyIcon text length limit.
                    tray.Text = cfg.name.Length > 60 ? cfg.name.Substring(0, 60) : cfg.name;
                    tray.BalloonTipClicked += delegate { BringBack(); };  // clicar el aviso => volver al launcher
                    tray.Click += delegate { BringBack(); };
                }
                tray.Visible = true;
                tray.ShowBalloonTip(8000, title, text, ToolTipIcon.Info);
                // A single timer is restarted on each notice, so the icon hides 12 s after the
                // last one, after the 8 s balloon has ended.
                if (trayOff == null)
                {
                    trayOff = new System.Windows.Forms.Timer();
                    trayOff.Interval = 12000;
                    trayOff.Tick += delegate { trayOff.Stop(); if (tray != null) tray.Visible = false; };  // quitarlo solo
                }
                trayOff.Stop(); trayOff.Start();
            }
            catch { }
        }

        // ---------------- acceso directo en el escritorio ----------------
        private string ShortcutPath()
        {
            string nm = (cfg.name ?? "Mu Online").Trim();
            // Characters not allowed in file names become spaces; the fallback name applies when
            // the trimmed name is empty.
            foreach (char c in Path.GetInvalidFileNameChars()) nm = nm.Replace(c, ' ');
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), (nm == "" ? "Mu Online" : nm) + ".lnk");
        }

        private void CreateShortcut()
        {
            try
            {
                // WScript.Shell is late-bound through reflection, so no COM interop reference is
                // needed.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object lnk = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { ShortcutPath() });
                Type lt = lnk.GetType();
                lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { Application.ExecutablePath });
                lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { root });
                lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { cfg.name });
                string ico = Path.Combine(root, "Main.ico");
                // The ",0" suffix selects the first icon in the file; Main.ico in the client
                // folder is used when present.
                lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { (File.Exists(ico) ? ico : Application.ExecutablePath) + ",0" });
                lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, lnk, null);
                Toast("Acceso directo creado en el escritorio");
            }
            catch { Toast("No se pudo crear el acceso directo"); }
            // Marked as asked whether creation succeeded or failed, so the chip is never offered
            // again.
            prefs.shortcutAsked = true;
            Store.SavePrefs(dataDir, prefs);
        }

        /// <summary>
        /// True while the requirements/install chip or the shortcut chip occupies the chip area.
        /// </summary>
        private bool ChipShown() { return missing.Count > 0 || reqBusy != null || (!prefs.shortcutAsked && state == St.Ready); }

        // Chip que se ofrece UNA sola vez, la primera vez que se abre el launcher.
        private void PaintShortcutChip(Graphics g)
        {
            // The shortcut chip only appears when the launcher is Ready and no requirement chip
            // holds the same area.
            if (prefs.shortcutAsked || state != St.Ready || missing.Count > 0 || reqBusy != null) return;
            if (File.Exists(ShortcutPath())) { prefs.shortcutAsked = true; Store.SavePrefs(dataDir, prefs); return; }  // ya existe
            string msg = "+  Crear acceso directo en el escritorio";
            SizeF ts = g.MeasureString(msg, fBtn);
            // Fixed logical position; the width fits the measured text plus 28 of padding, and the
            // close box sits 6 to the right.
            Rectangle chip = new Rectangle(72, 410, (int)ts.Width + 28, 32);
            Rectangle x = new Rectangle(chip.Right + 6, chip.Y + 4, 24, 24);
            // Hover is matched by rectangle equality, since the zones are rebuilt on every paint.
            bool hc = hover != null && hover.r == chip, hx = hover != null && hover.r == x;
            using (GraphicsPath gp = Round(chip, 16))
            {
                using (SolidBrush b = new SolidBrush(hc ? Color.FromArgb(70, accent) : Color.FromArgb(150, 14, 20, 31))) g.FillPath(b, gp);
                using (Pen p = new Pen(Color.FromArgb(150, accent))) g.DrawPath(p, gp);
            }
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(msg, fBtn, Brushes.White, chip, sf);
            using (Pen p = new Pen(Color.FromArgb(hx ? 255 : 130, 255, 255, 255), 1.4f))
            {
                g.DrawLine(p, x.X + 8, x.Y + 8, x.Right - 8, x.Bottom - 8);
                g.DrawLine(p, x.Right - 8, x.Y + 8, x.X + 8, x.Bottom - 8);
            }
            // Zones are added while painting, so the chip becomes clickable only after it has been
            // drawn.
            zones.Add(new Zone(chip, CreateShortcut, null));
            zones.Add(new Zone(x, delegate { prefs.shortcutAsked = true; Store.SavePrefs(dataDir, prefs); }, null));
        }

        private void RefreshLevels()
        {
            // A copy is taken so the worker never enumerates accounts while the UI adds or removes
            // entries.
            List<Account> list = new List<Account>(accounts);
            // La URL del API llega del servidor (cfg.accountApi); sin URL https no se hace nada.
            if (!cfg.accountApi.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            string api = cfg.accountApi.EndsWith("/") || cfg.accountApi.EndsWith("=") ? cfg.accountApi : cfg.accountApi + "/";
            string server = cfg.accountServer ?? "";
            new Thread(delegate()
            {
                foreach (Account a in list)
                {
                    // Users rejected with 401 are skipped on every later refresh until AddAccount
                    // clears them.
                    if (accBad.Contains(a.user)) continue;
                    try
                    {
                        // The stored user and password are posted as JSON to the login endpoint.
                        string body = Util.Json().Serialize(new Dictionary<string, string>
                        {
                            { "server",   server  },
                            { "user",     a.user  },
                            { "pass",     a.pass  }
                        });
                        string resp;
                        using (WebClient wc = Util.Web())
                        {
                            wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                            resp = wc.UploadString(api + "login", body);
                        }
                        var data = Util.Json().DeserializeObject(resp) as Dictionary<string, object>;
                        object[] charList = data != null && data.ContainsKey("characters") ? data["characters"] as object[] : null;
                        var lv = new Dictionary<string, int[]>();
                        string best = ""; int bestScore = -1;
                        if (charList != null)
                            foreach (object o in charList)
                            {
                                var d = o as Dictionary<string, object>;
                                if (d == null) continue;
                                string name = Convert.ToString(d["name"]);
                                int level = Convert.ToInt32(d["level"]);
                                int resets = d.ContainsKey("resets") ? Convert.ToInt32(d["resets"]) : 0;
                                // Each entry holds level, resets and a third slot that is set to 0
                                // here.
                                lv[name] = new int[] { level, resets, 0 };
                                // The score ranks resets above level while levels stay below
                                // 10000: 1 reset at level 5 scores 10005 and beats 0 resets at
                                // level 400.
                                if (resets * 10000 + level > bestScore)
                                {
                                    bestScore = resets * 10000 + level;
                                    best = name + " · nivel " + level + (resets > 0 ? " · " + resets + " resets" : "");
                                }
                            }
                        Account acc = a;
                        // The account is copied to a local for the closure, and an empty list
                        // shows "Sin personajes".
                        Ui(delegate { UpdateLevels(acc, lv, lv.Count == 0 ? "Sin personajes" : best); });
                    }
                    catch (WebException wex)
                    {
                        HttpWebResponse wresp = wex.Response as HttpWebResponse;
                        Account acc = a;
                        // 401 marks the user bad, 429 asks to wait, and other failures only fill
                        // the text when none exists yet, so an earlier good summary survives.
                        if (wresp != null && wresp.StatusCode == HttpStatusCode.Unauthorized)
                            Ui(delegate { accBad.Add(acc.user); accInfo[acc.user] = "Usuario o contraseña incorrectos"; Invalidate(); });
                        else if (wresp != null && (int)wresp.StatusCode == 429)
                            Ui(delegate { accInfo[acc.user] = "Demasiados intentos, espera unos minutos"; Invalidate(); });
                        else
                            Ui(delegate { if (!accInfo.ContainsKey(acc.user) || accInfo[acc.user] == "") accInfo[acc.user] = "Sin datos del servidor"; Invalidate(); });
                    }
                    catch
                    {
                        Account acc = a;
                        Ui(delegate { if (!accInfo.ContainsKey(acc.user) || accInfo[acc.user] == "") accInfo[acc.user] = "Sin datos del servidor"; Invalidate(); });
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private void UpdateLevels(Account a, Dictionary<string, int[]> now, string info)
        {
            accInfo[a.user] = info;
            Dictionary<string, int[]> before;
            // Alerts need a previous snapshot, so the first fetch for an account only stores the
            // levels.
            if (prefs.alerts && accLevels.TryGetValue(a.user, out before))
            {
                int[] b;
                foreach (var kv in now)
                {
                    // Characters that are new since the last snapshot trigger no alerts.
                    if (!before.TryGetValue(kv.Key, out b)) continue;
                    // A higher reset count notifies and skips the level checks for that character.
                    if (kv.Value[1] > b[1]) { Notify("¡Reset!", kv.Key + " ha hecho reset (" + kv.Value[1] + ")."); continue; }
                    foreach (int lvl in (cfg.alertLevels ?? new List<int>()))
                        if (b[0] < lvl && kv.Value[0] >= lvl) Notify("¡Nivel " + lvl + "!", kv.Key + " ha llegado a nivel " + kv.Value[0] + ".");
                }
            }
            accLevels[a.user] = now;
            Invalidate();
        }

        private void AddAccount()
        {
            using (AccountForm f = new AccountForm(accent))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // A user already in the list, compared ignoring case, is replaced rather than
                // duplicated.
                accounts.RemoveAll(delegate(Account x) { return string.Equals(x.user, f.Result.user, StringComparison.OrdinalIgnoreCase); });
                accounts.Add(f.Result);
                // Clears any earlier 401 mark so the new credentials are tried.
                accBad.Remove(f.Result.user);
                Store.SaveAccounts(dataDir, accounts);
                // MinValue makes the next Tick refresh levels right away.
                nextLevels = DateTime.MinValue;
                Invalidate();
            }
        }

        private void RemoveAccount(Account a)
        {
            if (MessageBox.Show(this, "¿Quitar la cuenta " + a.user + " del launcher?\n(No se borra del juego, solo de esta lista.)",
                    cfg.name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Removed by reference; entries in accInfo and accLevels for the user are left in
            // place.
            accounts.Remove(a);
            Store.SaveAccounts(dataDir, accounts);
            Invalidate();
        }

        // Botón relleno (usa el color de acento)
        private void PillAccent(Graphics g, Rectangle r, string text, Action click)
        {
            bool h = hover != null && hover.r == r;
            // A corner radius of half the height gives fully rounded ends.
            using (GraphicsPath gp = Round(r, r.Height / 2))
            {
                using (SolidBrush b = new SolidBrush(h ? ControlPaint.Light(accent, 0.25f) : accent))
                    g.FillPath(b, gp);
            }
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (SolidBrush t = new SolidBrush(Color.FromArgb(20, 14, 2)))
                    g.DrawString(text, fBtn, t, r, sf);
            // The zone is registered during paint, like the shortcut chip, so hover and clicks use
            // the last drawn rectangle.
            zones.Add(new Zone(r, click, null));
        }
    }
}
