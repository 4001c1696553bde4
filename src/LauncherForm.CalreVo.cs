using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BelriNor
{
    /* ===================== LAUNCHER FORM ===================== */
    public partial class LauncherForm : Form
    {
        /* -------- character & intro -------- */
        void PaintCharacter(Graphics g)
        {
            // CharCache can return null, and then nothing is drawn.
            Bitmap bmp = CharCache();
            if (bmp == null) return;
            // Centres the bitmap on 595.2 scaled by S and shifts it by twice the parallax offset;
            // with S=1, a width of 400 and px=3 this gives 595-200+6=401.
            int x = (int)(595.2f * S) - bmp.Width / 2 + (int)Math.Round(px * 2f * S);
            // Aligns the bitmap's bottom with the client area's bottom, moved by 1.5 times the
            // vertical parallax and pushed a further 8 scaled units down.
            int y = ClientSize.Height - bmp.Height + (int)Math.Round(py * 1.5f * S) + (int)(8 * S);
            g.DrawImageUnscaled(bmp, x, y);
        }

        void PaintIntro(Graphics g)
        {
            // The intro plays only when Pro is set, the config enables it and the user allows
            // motion.
            if (!Pro || !cfg.intro || !prefs.motion) return;
            // A negative introStart means the intro has not begun, so the first paint sets time
            // zero.
            if (introStart < 0) introStart = clock.ElapsedMilliseconds;
            float t = (clock.ElapsedMilliseconds - introStart) / 1000f;
            // After 1.3 seconds the intro paints nothing more.
            if (t > 1.30f) return;
            // The dark veil's alpha falls linearly from 255 to 0 over 1.1 seconds; at t=0.55 it is
            // 127.
            int va = (int)(255 * Math.Max(0f, 1f - t / 1.1f));
            using (SolidBrush d = new SolidBrush(Color.FromArgb(va, 4, 6, 10))) g.FillRectangle(d, 0, 0, W, H);
            float tt = Math.Min(1f, t / 0.9f);
            // The glow's alpha follows a sine arch over 0.9 seconds, peaking at 160 at 0.45 s and
            // falling back to 0. The ellipse is filled at a third of that, so at most 53.
            int av = (int)(160 * Math.Sin(Math.PI * tt));
            if (av > 0) using (SolidBrush sb = new SolidBrush(Color.FromArgb(av / 3, accent))) g.FillEllipse(sb, 60, -40, 340, 180);
        }

        /* -------- animation & form events -------- */
        void AnimTick(object sender, EventArgs e)
        {
            // Fades the form in by 0.12 per tick, clamped at 1, so going from 0 takes nine ticks.
            if (Opacity < 1d) Opacity = Math.Min(1d, Opacity + 0.12);
            bool visible = Visible && WindowState != FormWindowState.Minimized;
            // The video only plays while the form is shown, not minimised and VideoOn is true.
            if (video != null) video.play = visible && VideoOn;
            // With motion off the targets drop to zero, so the parallax eases back to rest.
            if (!prefs.motion) tx = ty = 0f;
            // Each tick closes 8% of the gap to the target: from px=0 toward tx=10 it goes 0.8,
            // then 1.536, and so on.
            px += (tx - px) * 0.08f;
            py += (ty - py) * 0.08f;
            // Repaints are only requested while the form can be seen.
            if (visible) Invalidate();
        }
        void AutoStart(object sender, EventArgs e)
        {
            Start(false);
        }
        void LauncherClosed(object sender, FormClosedEventArgs e)
        {
            // Releases the ping timer and the video when the form closes.
            if (pingTimer != null) pingTimer.Dispose();
            if (video != null) video.Dispose();
        }

        /* ================= CALREVO (arranque) ================= */
        bool GuardOn { get { return cfg.guard2 && !string.IsNullOrEmpty(cfg.license); } }

        /// <summary>
        /// Turns the protect list into anchored, case-insensitive regexes in which only * is a
        /// wildcard.
        /// </summary>
        List<Regex> GuardPatterns(bool guard)
        {
            // Copies the list so the added entries never change cfg.protect. A null list counts as
            // empty.
            List<string> pats = new List<string>(cfg.protect ?? new List<string>());
            // In guard mode the game executable (Main.exe when none is set) and every .dll are
            // also checked.
            if (guard) { pats.Add(cfg.exe ?? "Main.exe"); pats.Add("*.dll"); }
            List<Regex> rs = new List<Regex>();
            foreach (string pat in pats)
            {
                if (string.IsNullOrEmpty(pat)) continue;
                // Backslashes become slashes before escaping, then the escaped asterisk becomes
                // .*; "data\*.pak" turns into ^data/.*\.pak$. The .* also matches across folder
                // separators.
                string re = "^" + Regex.Escape(pat.Trim().Replace('\\', '/')).Replace("\\*", ".*") + "$";
                rs.Add(new Regex(re, RegexOptions.IgnoreCase));
            }
            return rs;
        }
        // Comprueba y repara los archivos del manifiesto que encajan con la política
        // → null si todo está bien; en otro caso el primer archivo que no se pudo reparar.
        string CheckFiles(Manifest man, List<Regex> pats, out int repaired)
        {
            // repaired counts the downloads done during this call.
            repaired = 0;
            foreach (FileEntry f in man.files)
            {
                // Manifest entries that match no pattern are not checked at all.
                if (!pats.Exists(r => r.IsMatch(f.p))) continue;
                string lp = LocalFile(f.p);
                // A file passes only if it exists and its MD5 string equals the manifest hash
                // exactly.
                bool ok = File.Exists(lp) && (Util.Md5File(lp) == f.h);
                if (ok) continue;
                // Entries whose u is not 1 cannot be repaired. The first such path is returned at
                // once, and later entries go unchecked.
                if (f.u != 1) return f.p;
                // Downloads with an empty progress callback. Exceptions reach the caller, and the
                // count rises without hashing the file again.
                Download(f, man.version, got => { }, lp);
                repaired++;
            }
            return null;
        }
        void GuardRun(Account a)
        {
            // Takes a snapshot of lastMan. When it is null the file check is skipped and the flow
            // goes straight to the session.
            Manifest man = lastMan;
            List<Regex> pats = GuardPatterns(true);
            CloseSplash();
            // Any earlier splash is closed just before this, so only one guard splash exists at a
            // time.
            splash = new GuardSplash(cfg.name, accent, Guard.PcId());
            splash.Red = GuardOn;
            splash.Show();
            WindowState = FormWindowState.Minimized;
            SetState(St.Busy, "CalreVo: comprobando…", "Protección del cliente");
            // Copies the block list on the UI thread before the worker starts.
            List<string> extra = new List<string>(cfg.guardBlock ?? new List<string>());
            var hilo = new Thread(() =>
            {
                Stopwatch sw = Stopwatch.StartNew();
                // Pads to a minimum time since the worker started: esperar(700) after a 300 ms
                // check sleeps 400 ms, and sleeps not at all if 700 ms have already passed.
                Action<int> esperar = ms => { int r = ms - (int)sw.ElapsedMilliseconds; if (r > 0) Thread.Sleep(r); };
                int reparados = 0;
                string err = null;
                // An exception during the check becomes the error text and is handled like a file
                // that can't be repaired.
                try { if (man != null) err = CheckFiles(man, pats, out reparados); }
                catch (Exception ex) { err = ex.Message; }
                esperar(700);
                if (err != null)
                {
                    string w = err;
                    Ui(() => GuardBlocked("archivo", w, "Un archivo del juego está modificado y no se puede reparar desde aquí:\n\n" + w + "\n\nPulsa «Reparar» o descarga el cliente otra vez."));
                    return;
                }
                int reps = reparados;
                Ui(() =>
                {
                    // reps is above 0 only when CheckFiles ran, so man is not null when Report
                    // uses its version.
                    if (reps > 0) { Toast(reps == 1 ? "CalreVo: se reparó 1 archivo modificado" : "CalreVo: se repararon " + reps + " archivos modificados"); Report(man.version, 0, null, null, reps); }
                    if (splash != null) splash.Step(1);
                });
                Ui(() => SetState(St.Busy, "CalreVo: conexión segura…", "Validando la sesión"));
                int esp;
                // Blocks the worker thread. It returns null on success and gives the server's
                // queue wait in seconds through esp.
                string g2err = Guard2Start(man, out esp);
                if (g2err != null)
                {
                    Ui(() => GuardFallo("Sesión no válida", "Sesión no válida", g2err));
                    return;
                }
                Ui(() => { if (splash != null) splash.Step(2); });
                // Copies the list so the server's extra entries don't build up in extra.
                List<string> extras = new List<string>(extra);
                Guard2Extra(extras);
                string hit = Guard.Scan(extras);
                // Keeps the second stage on screen until at least 1.4 seconds from the start.
                esperar(1400);
                if (hit != null)
                {
                    string h = hit;
                    // Reports the hit to the server, which also ends the session, before showing
                    // the block.
                    Guard2Reportar(h);
                    Ui(() => GuardBlocked("programa", h, "CalreVo ha encontrado un programa no permitido abierto:\n\n" + h + "\n\nCiérralo y vuelve a pulsar JUGAR."));
                    return;
                }
                if (esp > 0)
                {
                    Ui(() => SetState(St.Busy, "CalreVo: abriendo el servidor…", "Preparando la conexión"));
                    // Waits out the server's queue on the worker thread; esp=3 sleeps 3000 ms.
                    Thread.Sleep(esp * 1000);
                }
                Ui(() => { if (splash != null) splash.Step(3); });
                Stopwatch fin = Stopwatch.StartNew();
                // Waits until the splash finishes its animation, is disposed or 5 seconds pass,
                // then adds half a second.
                GuardSplash sp = splash;
                while (sp != null && !sp.IsDisposed && !sp.Completo && fin.ElapsedMilliseconds < 5000) Thread.Sleep(50);
                Thread.Sleep(500);
                Ui(() =>
                {
                    SetState(St.Ready, "El cliente está al día.", man != null ? "Versión " + man.version : "");
                    // guardOk is set before StartGame, so the launch sees the completed check.
                    guardOk = true;
                    StartGame(a);
                    // A splash that is still tracking the game is left open.
                    if (splash != null && !splash.Tracking) CloseSplash();
                });
            }) { IsBackground = true };
            hilo.Start();
        }
        // Cierra al jugador: animación de fallo → aviso.
        void GuardBlocked(string tipo, string what, string msg)
        {
            // Only the type "programa" gets the blocked-program title; any other type is treated
            // as a modified file.
            GuardFallo(tipo == "programa" ? "Programa no permitido" : "Archivo modificado", what, msg);
        }
        void GuardFallo(string motivo, string detalle, string msg)
        {
            // The 1600 ms timer lets the splash's failure animation play before the splash closes
            // and the message appears.
            if (splash != null) splash.Fail(motivo);
            SetState(St.Ready, "CalreVo bloqueó el juego", detalle);
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 1600 };
            t.Tick += delegate
            {
                // The timer runs once: it stops and disposes itself on the first tick.
                t.Stop(); t.Dispose();
                CloseSplash();
                BringBack();
                MessageBox.Show(this, msg, "CalreVo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            t.Start();
        }
        void CloseSplash()
        {
            if (splash == null) return;
            // Errors from Close or Dispose are ignored, and the field is always cleared.
            try { splash.Close(); splash.Dispose(); } catch { }
            splash = null;
        }

        // Vigilancia mientras el juego corre: cada pocos segundos, si aparece un
        // programa no permitido → matar el juego.
        void GuardTick()
        {
            // Runs only with the guard on and the game open, with no scan already running, once
            // the 5-second throttle has passed.
            if (!GuardOn || instances.Count == 0 || guardScanning || DateTime.Now < nextGuard) return;
            nextGuard = DateTime.Now.AddSeconds(5);
            // guardScanning stops scans from overlapping and is cleared on the UI thread after
            // each scan.
            guardScanning = true;
            List<string> extra = new List<string>(cfg.guardBlock ?? new List<string>());
            Guard2Extra(extra);
            new Thread(() =>
            {
                string hit = Guard.Scan(extra);
                Ui(() =>
                {
                    guardScanning = false;
                    if (hit != null) GuardKill(hit);
                });
            }) { IsBackground = true }.Start();
        }
        void GuardKill(string hit)
        {
            // Kills every launched instance, ignoring failures, then empties the list.
            foreach (Instance i in instances)
                try { if (!i.p.HasExited) i.p.Kill(); } catch { }
            instances.Clear();
            Guard2Reportar(hit);
            NotifyWin("CalreVo", "Juego cerrado: programa no permitido (" + hit + ")");
            BringBack();
            MessageBox.Show(this, "CalreVo ha cerrado el juego porque se abrió un programa no permitido:\n\n" + hit + "\n\nCiérralo para volver a jugar. El administrador del servidor recibe un aviso.", "CalreVo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /* -------- instance lock (named mutex of the game window) -------- */
        void MainLock(string name)
        {
            // Null becomes empty, and slashes and backslashes are stripped before the name is
            // used.
            name = (name ?? "").Trim().Replace("\\", "").Replace("/", "");
            // Asking again for the current name keeps the existing lock.
            if (name == lockName) return;
            // Releases the previous window and mutex before creating new ones; each step's errors
            // are ignored.
            try { if (lockWindow != null) lockWindow.DestroyHandle(); } catch { }
            try { if (lockMutex != null) lockMutex.Close(); } catch { }
            lockWindow = null; lockMutex = null; lockName = name;
            // An empty name only releases the lock.
            if (name == "") return;
            // Creates the named mutex without taking ownership. If creation fails, lockMutex stays
            // null.
            try { lockMutex = new Mutex(false, name); } catch { }
            try
            {
                lockWindow = new NativeWindow();
                // Creates a native window with no style whose caption is the lock name.
                lockWindow.CreateHandle(new CreateParams { Caption = name, ClassName = null, Style = 0 });
            }
            catch { lockWindow = null; }
        }
        /* -------- BG Door (puerta .bgx) --------
         * Si Main.exe es la puerta y el original está renombrado a .bgx, se le
         * devuelve su nombre antes de comprobar o lanzar el juego. */
        string ExePath() { try { return Util.SafeLocal(root, cfg.exe); } catch { return Path.Combine(root, "Main.exe"); } }
        /// <summary>
        /// Same folder and name as the executable with a .bgx extension, for example Main.exe
        /// becomes Main.bgx.
        /// </summary>
        string DoorPath() { return Path.ChangeExtension(ExePath(), ".bgx"); }
        // La puerta se reconoce por su contenido: un ejecutable de menos de 200 kB
        // cuyo producto es "BG Puerta".
        static bool IsDoor(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                return fi.Exists && fi.Length < 200000 && FileVersionInfo.GetVersionInfo(path).ProductName == "BG Puerta";
            }
            catch { return false; }
        }
        // Puerta vigente: existe el .bgx y Main.exe es la puerta.
        bool DoorActive() { return File.Exists(DoorPath()) && IsDoor(ExePath()); }
        string LocalFile(string rel)
        {
            string path = Util.SafeLocal(root, rel);
            // Full paths are compared ignoring case, so main.exe and Main.exe count as the same
            // file.
            if (DoorActive() && string.Equals(Path.GetFullPath(path), Path.GetFullPath(ExePath()), StringComparison.OrdinalIgnoreCase))
                return DoorPath();
            return path;
        }
        void DoorOpen()
        { // antes del check/juego: original .bgx → Main.exe
            try
            {
                string ep = ExePath(), dp = DoorPath();
                // No .bgx file means nothing was set aside.
                if (!File.Exists(dp)) return;
                if (File.Exists(ep))
                {
                    if (!IsDoor(ep)) { File.Delete(dp); return; } // Main.exe ya es el real
                    File.Delete(ep);
                }
                // Errors are ignored, so a failed move leaves the files as they are at that point.
                File.Move(dp, ep);
            }
            catch { }
        }
        void HideMain(bool on)
        { // se esconde (o se muestra) el Main.exe real, nunca la puerta
            try
            {
                string ep = ExePath();
                if (!File.Exists(ep) || IsDoor(ep)) return;
                FileAttributes fa = File.GetAttributes(ep);
                // The attribute is written only when the hidden state actually has to change.
                bool cur = (fa & FileAttributes.Hidden) != 0;
                if (on && !cur) File.SetAttributes(ep, fa | FileAttributes.Hidden);
                else if (!on && cur) File.SetAttributes(ep, fa & ~FileAttributes.Hidden);
            }
            catch { }
        }

        void GuardClosing(FormClosingEventArgs e)
        {
            // Acts only with the guard on and only for a user close.
            if (!GuardOn || e.CloseReason != CloseReason.UserClosing) return;
            // Drops exited instances; an instance whose state can't be read counts as exited.
            instances.RemoveAll(i => { try { return i.p.HasExited; } catch { return true; } });
            if (instances.Count == 0) return;
            // Any answer other than Yes cancels the close.
            if (MessageBox.Show(this, "CalreVo protege el juego mientras el launcher está abierto.\nSi cierras el launcher, el juego también se cerrará.\n\n¿Cerrar el launcher y el juego?", "CalreVo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            foreach (Instance i in instances)
                try { if (!i.p.HasExited) i.p.Kill(); } catch { }
            // Kills the game and ends the server session before the launcher closes.
            Guard2Fin();
        }

        /* ======================== CALREVO 2 (cliente) ======================== */
        // Vigilancia y comprobación de archivos la sigue haciendo el launcher; esto hace
        // que el acceso dependa del servidor de protección, que puede rechazar la sesión
        // o expulsarla mientras se juega.

        // Pide la sesión al servidor de protección y arranca los latidos.
        // → null si se puede jugar (esperar = segundos de cola antes de lanzar)
        //   o el mensaje de error a mostrar.
        string Guard2Start(Manifest man, out int esperar)
        {
            // esperar stays 0 unless a new session starts.
            esperar = 0;
            // An active session is reused without asking the server again.
            if (g2 != null && g2.Activa) return null;
            // The files sent to the server default to the game executable.
            List<string> bajo = cfg.guard2Files != null && cfg.guard2Files.Count > 0
                ? cfg.guard2Files : new List<string> { cfg.exe ?? "Main.exe" };
            // Versión del cliente: la configurada o, si no hay, la del manifiesto.
            string ver = !string.IsNullOrEmpty(cfg.guard2Version)
                ? cfg.guard2Version : (man != null ? man.version.ToString() : "");
            string pub = string.IsNullOrEmpty(cfg.guard2Pub) ? Guard2PubCentral : cfg.guard2Pub;
            CalreVo.Cliente.GuardCliente c = new CalreVo.Cliente.GuardCliente(cfg.guard2Host, cfg.guard2Port,
                root, bajo, null, null, pub);
            c.Tls = cfg.guard2Tls;
            c.Hwid = Guard.PcId();
            // Resolves files through LocalFile so the .bgx redirect applies; errors give null.
            c.RutaLocal = rel =>
            {
                try { return LocalFile(rel); }
                catch { return null; }
            };
            CalreVo.Cliente.ResultadoInicio r;
            // Any exception from Iniciar is shown as a connection problem.
            try { r = c.Iniciar(cfg.license, ver); }
            catch { return "No se pudo conectar con CalreVo.\n\nComprueba tu conexión a internet y vuelve a pulsar JUGAR."; }
            if (!r.Ok) return Guard2Motivo(r.Motivo, r.Detalle);
            // Resets the session state before publishing g2. g2Desde starts the 60-second grace
            // period that Guard2Tick checks.
            g2Desde = DateTime.Now;
            g2Parar = false;
            g2Lanzado = false;
            g2 = c;
            esperar = r.Esperar;
            // The heartbeat interval has a floor of 5 seconds, so a server value of 2 becomes 5.
            int intervalo = Math.Max(5, r.Intervalo);
            // The thread holds c itself, so requests from a replaced session are ignored by
            // Guard2Cerrar's reference check.
            Thread t = new Thread(() => Guard2Latidos(c, intervalo)) { IsBackground = true };
            t.Start();
            // La DLL nativa, si está junto al launcher, arranca el escudo nativo.
            Guard2Nativo(pub);
            return null;
        }
        // Añade los procesos y títulos prohibidos que manda el servidor.
        void Guard2Extra(List<string> extra)
        {
            // Takes a snapshot of g2, because Guard2Fin can clear it from another thread.
            CalreVo.Cliente.GuardCliente c = g2;
            if (c == null || !c.Activa) return;
            // Adds each process name only if it is not already in the list.
            foreach (string p in c.HacksProcesos)
                if (!extra.Contains(p)) extra.Add(p);
            foreach (string t in c.HacksTitulos)
                if (t.Length >= 4 && !extra.Contains(t)) extra.Add(t);
        }
        static string Guard2Motivo(string motivo, string detalle)
        {
            // Maps the server's reason codes to messages; an invalid and an expired licence share
            // one message.
            switch (motivo)
            {
                case "baneado":
                    return "Este PC no puede jugar en este servidor (bloqueado por CalreVo).\n\nID de equipo: " + Guard.PcId()
                        + "\n\nSi crees que es un error, contacta con el soporte del servidor y dales tu ID de equipo.";
                case "archivo_modificado":
                    return "Un archivo del juego no es el original:\n\n" + (detalle ?? "")
                        + "\n\nPulsa «Reparar» o descarga el cliente otra vez.";
                case "version_incorrecta":
                    return "Tu cliente no es la versión que pide el servidor.\n\n"
                        + "Cierra el launcher, ábrelo otra vez para actualizar y vuelve a pulsar JUGAR.";
                case "cupo_lleno":
                    return "El servidor está lleno ahora mismo. Inténtalo en unos minutos.";
                case "licencia_invalida":
                case "licencia_caducada":
                    return "La protección CalreVo de este servidor no está activa.\n\nAvisa al administrador del servidor.";
                case "servidor_no_confiable":
                    return "CalreVo no ha podido verificar el servidor de protección.\n\n"
                        + "Comprueba tu conexión (sin proxys ni programas que intercepten el tráfico) y vuelve a pulsar JUGAR.";
                default:
                    // An unknown code is shown as it is, and a null code is replaced with a
                    // no-response label.
                    return "CalreVo no ha permitido iniciar la partida (" + (motivo ?? "sin respuesta") + ").\n\nVuelve a pulsar JUGAR.";
            }
        }
        // Reporta que está vivo. Si el servidor dice "expulsar" o se pierde el contacto
        // varias veces, cierra el juego.
        void Guard2Latidos(CalreVo.Cliente.GuardCliente c, int intervalo)
        {
            // Counts connection failures in a row.
            int fallos = 0;
            while (!g2Parar && c.Activa)
            {
                // Sleeps in 100 ms slices so a stop is noticed within a tenth of a second; an
                // interval of 5 gives 50 slices.
                for (int i = 0; i < intervalo * 10 && !g2Parar; i++) Thread.Sleep(100);
                if (g2Parar) break;
                if (!c.Activa) return;
                // Sends the first instance's PID, or 0 when no game is running or its state can't
                // be read.
                try { c.JuegoPid = instances.Count > 0 && !instances[0].p.HasExited ? instances[0].p.Id : 0; }
                catch { c.JuegoPid = 0; }
                string r = c.Latido(null);
                string txt;
                // Drains every pending server notice. Each is copied to its own local so every UI
                // call shows its own text.
                while ((txt = c.TomarAviso()) != null) { string t = txt; Ui(() => Guard2Aviso(t)); }
                // A successful beat resets the failure count.
                if (r == "ok") { fallos = 0; continue; }
                if (r == "expulsar")
                {
                    Ui(() => Guard2Cerrar(c, "CalreVo ha cerrado el juego: el servidor ha expulsado esta sesión.\n\n"
                        + "Si crees que es un error, contacta con el soporte del servidor.\n\nID de equipo: " + Guard.PcId()));
                    return;
                }
                // Up to two connection errors in a row are tolerated and the third closes the
                // game: fallos goes 1, 2, then 3. Any other reply closes it at once.
                if (r == "error:conexion" && ++fallos < 3) continue;
                Ui(() => Guard2Cerrar(c, "Se perdió la conexión con CalreVo y el juego se ha cerrado.\n\n"
                    + "Comprueba tu conexión y vuelve a pulsar JUGAR."));
                return;
            }
        }
        int Guard2Ventanas()
        {
            CalreVo.Cliente.GuardCliente c = g2;
            // Without an active session the window limit is 0.
            return (c != null && c.Activa) ? c.MaxVentanas : 0;
        }
        void Guard2Aviso(string texto)
        {
            NotifyWin("Aviso de " + cfg.name, texto);
            try { new AvisoGuard(cfg.name, texto, accent).Show(); } catch { }
        }
        void Guard2Cerrar(CalreVo.Cliente.GuardCliente c, string msg)
        {
            // Ignores a close request from a session that is no longer current.
            if (!object.ReferenceEquals(c, g2)) return;
            foreach (Instance i in instances)
                try { if (!i.p.HasExited) i.p.Kill(); } catch { }
            instances.Clear();
            Guard2Fin();
            NotifyWin("CalreVo", "Juego cerrado por CalreVo");
            BringBack();
            MessageBox.Show(this, msg, "CalreVo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        void Guard2Reportar(string hit)
        {
            CalreVo.Cliente.GuardCliente c = g2;
            if (c == null || !c.Activa) return;
            // Sends the hit in one beat on a background thread, then ends the session.
            new Thread(() =>
            {
                try { c.Latido(new string[] { hit }); } catch { }
                Guard2Fin();
            }) { IsBackground = true }.Start();
        }
        // Sin juego abierto: si ya se lanzó o pasó un minuto sin lanzarlo, se libera la sesión.
        void Guard2Tick()
        {
            // Acts only when a session exists and no game is running.
            if (g2 == null || instances.Count > 0) return;
            // If the game was never launched, the session is kept until 60 seconds after it
            // started.
            if (!g2Lanzado && DateTime.Now < g2Desde.AddSeconds(60)) return;
            Guard2Fin();
        }
        void Guard2Fin()
        {
            // Clears g2 and sets the stop flag first so the heartbeat loop exits. The server's Fin
            // runs on a background thread.
            CalreVo.Cliente.GuardCliente c = g2;
            g2 = null;
            g2Parar = true;
            Guard2NativoFin();
            if (c == null) return;
            new Thread(() => { try { c.Fin(); } catch { } }) { IsBackground = true }.Start();
        }

        /* ======================== CALREVO NATIVO ESCUDO ======================== */
        void Guard2Nativo(string pub)
        {
            // The native shield starts at most once, and only with the guard on.
            if (g2Nativo || !GuardOn) return;
            try
            {
                string dll = Path.Combine(Application.StartupPath, "calrevo-nativo.dll");
                // If the native DLL isn't next to the launcher, the native shield is not used.
                if (!File.Exists(dll)) return;
                // Only a return value of 1 counts as running.
                g2Nativo = BGG_IniciarXml(cfg.guard2Host, cfg.guard2Port, pub, cfg.license, Guard.PcId()) == 1;
            }
            catch { g2Nativo = false; }
        }
        void Guard2NativoFin()
        {
            // Stops the native part only if it was started.
            if (!g2Nativo) return;
            try { BGG_Detener(); }
            catch { }
            g2Nativo = false;
        }

        /* ======================== CALREVO 3 — CAZA POR PROCESO ======================== */
        // Todos los procesos del sistema con su PID y el PID de su padre.
        static List<Proc> Procesos()
        {
            List<Proc> r = new List<Proc>();
            // Both a zero handle and -1 mean the snapshot failed, and then an empty list is
            // returned.
            IntPtr snap = CreateToolhelp32Snapshot(2u, 0u);
            if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return r;
            try
            {
                PROCESSENTRY32W pe = new PROCESSENTRY32W();
                // dwSize has to be set before the first enumeration call.
                pe.dwSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(PROCESSENTRY32W));
                if (!Process32FirstW(snap, ref pe)) return r;
                do
                {
                    r.Add(new Proc { pid = (int)pe.th32ProcessID, ppid = (int)pe.th32ParentProcessID,
                        exe = pe.szExeFile ?? "" });
                } while (Process32NextW(snap, ref pe));
            }
            finally { CloseHandle(snap); }
            return r;
        }
        // Ruta completa de la imagen de un proceso (null si el sistema no deja verla).
        static string RutaProceso(int pid)
        {
            // Returns null when the process can't be opened.
            IntPtr h = OpenProcess(0x1000u, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                // n passes the buffer size in and gets the path length back, which trims the
                // result.
                int n = sb.Capacity;
                return QueryFullProcessImageNameW(h, 0, sb, ref n) ? sb.ToString(0, n) : null;
            }
            finally { CloseHandle(h); }
        }
        static bool Matar(int pid)
        {
            // Returns false when the process can't be opened for termination; it is ended with
            // exit code 1.
            IntPtr h = OpenProcess(1u, false, pid);
            if (h == IntPtr.Zero) return false;
            try { return TerminateProcess(h, 1); }
            finally { CloseHandle(h); }
        }
        void VigiaJuegos()
        {
            // Publishes the PIDs of live launched instances as a new array that replaces the old
            // one, for the watcher thread to read.
            List<int> vivos = new List<int>();
            foreach (Instance i in instances)
                try { if (!i.p.HasExited) vivos.Add(i.p.Id); } catch { }
            vigiaJuegos = vivos.ToArray();
            // The watcher thread starts once and loops for as long as the process lives, as a
            // background thread.
            if (GuardOn && vigiaHilo == null)
            {
                vigiaHilo = new Thread(VigiaBucle) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
                vigiaHilo.Start();
            }
        }
        void VigiaBucle()
        {
            // Kept across passes: the tree of PIDs started from the launcher, the PIDs detected on
            // the previous pass, a verdict cache per PID, and the real executable's size, write
            // time and MD5.
            HashSet<int> arbol = new HashSet<int>();
            HashSet<int> avisados = new HashSet<int>();
            Dictionary<int, bool> rutaCache = new Dictionary<int, bool>();
            string md5 = null;
            long size = -1;                 // firma del Main.exe real
            DateTime fecha = DateTime.MinValue;
            int n = 0;
            while (true)
            {
                // One pass every 700 ms.
                Thread.Sleep(700);
                try
                {
                    // With the guard off, the tree and the detections are reset.
                    if (!GuardOn) { arbol.Clear(); avisados.Clear(); continue; }
                    string exe = ExePath();
                    string nom = Path.GetFileName(exe);
                    List<Proc> procs = Procesos();
                    HashSet<int> vivos = new HashSet<int>();
                    foreach (Proc p in procs) vivos.Add(p.pid);
                    // Árbol de procesos de los juegos lanzados desde el launcher.
                    foreach (int id in vigiaJuegos) arbol.Add(id);
                    // Drops PIDs that are no longer running.
                    arbol.RemoveWhere(id => !vivos.Contains(id));
                    // Repeats until no new child is found, so a chain like 100 → 200 → 300 is
                    // covered whatever order the snapshot lists it in.
                    bool crece = true;
                    while (crece)
                    {
                        crece = false;
                        foreach (Proc p in procs)
                            if (arbol.Contains(p.ppid) && arbol.Add(p.pid)) crece = true;
                    }
                    // Firma del original (cada 4 vigías ≈ 2,8 s; solo si cambia el tamaño/fecha).
                    bool hay = ++n % 4 == 0;
                    // The signature is refreshed every fourth pass (about 2.8 s), and on the first
                    // pass because size starts at -1.
                    if (hay || size < 0)
                    {
                        try
                        {
                            FileInfo fi = new FileInfo(exe);
                            // Hashes again only when the size or write time changes, and clears
                            // the cache because its verdicts depend on the signature.
                            if (fi.Exists && (fi.Length != size || fi.LastWriteTimeUtc != fecha))
                            {
                                size = fi.Length; fecha = fi.LastWriteTimeUtc;
                                md5 = Util.Md5File(exe);
                                rutaCache.Clear();
                            }
                        }
                        catch { }
                    }
                    HashSet<int> avisadosNuevo = new HashSet<int>();
                    foreach (Proc p in procs)
                    {
                        // Skips PIDs 4 and below, and the launcher's own game tree.
                        if (p.pid <= 4 || arbol.Contains(p.pid)) continue;
                        bool proceso = false;
                        // A process with the executable's file name counts if its path can't be
                        // read, matches the executable, or has the same size.
                        if (string.Equals(p.exe, nom, StringComparison.OrdinalIgnoreCase))
                        {
                            bool del;
                            if (!rutaCache.TryGetValue(p.pid, out del))
                            {
                                string ruta = RutaProceso(p.pid);
                                try { del = ruta == null || string.Equals(Path.GetFullPath(ruta), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)
                                        || new FileInfo(ruta).Length == size; }
                                catch { del = true; }
                                rutaCache[p.pid] = del;
                            }
                            proceso = del;             // mismo nombre y misma ruta o tamaño que el juego
                        }
                        else if (hay && md5 != null && p.exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            bool igual;
                            if (!rutaCache.TryGetValue(p.pid, out igual))
                            {
                                igual = false;
                                string ruta = RutaProceso(p.pid);
                                try { if (ruta != null && new FileInfo(ruta).Length == size) igual = Util.Md5File(ruta) == md5; }
                                catch { }
                                rutaCache[p.pid] = igual;
                            }
                            proceso = igual;           // el mismo escondido con otro nombre
                        }
                        // A PID that an earlier pass found stays caught through its cached
                        // verdict.
                        if (!proceso)
                        {
                            bool neta;
                            proceso = rutaCache.TryGetValue(p.pid, out neta) ? neta : false; // ya cazado y sigue vivo
                        }
                        if (proceso)
                        {
                            // A process is killed only when it is caught on two passes in a row,
                            // about 1.4 s; the first pass just records it.
                            if (avisados.Contains(p.pid)) { Matar(p.pid); Ui(VigiaAviso); }
                            else avisadosNuevo.Add(p.pid);
                        }
                    }
                    // PIDs not caught on this pass are forgotten.
                    avisados = avisadosNuevo;
                    List<int> viejos = new List<int>();
                    // Removes cache entries for dead PIDs so a reused PID doesn't inherit an old
                    // verdict.
                    foreach (int id in rutaCache.Keys) if (!vivos.Contains(id)) viejos.Add(id);
                    foreach (int id in viejos) rutaCache.Remove(id);
                }
                catch { }
            }
        }
        // Avisa, como mucho cada 10 s, de que el juego solo se abre desde el launcher.
        void VigiaAviso()
        {
            // Brings the launcher forward every time, even when the message is held back.
            BringBack();
            // The message appears at most once every 10 seconds.
            if (DateTime.Now < vigiaAviso.AddSeconds(10)) return;
            vigiaAviso = DateTime.Now;
            NotifyWin("CalreVo", "El juego se abre desde el launcher");
            MessageBox.Show(this, "Este servidor está protegido por CalreVo: el juego solo se abre desde el launcher.\n\nPulsa JUGAR para entrar (también para abrir otra ventana del juego).", "CalreVo", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
