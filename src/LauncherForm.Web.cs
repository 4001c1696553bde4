/*
 * Polls the web on background threads for event timetables, live notices with maintenance state,
 * and server statistics, then hands each parsed result back through Ui. The results become sorted
 * event views, desktop notifications, the bell badge with its drop-down cards, and the server
 * panel data. Each Fetch method sets its own next-run time (nextEvents, nextNotice, nextSrv)
 * before starting its thread, so a caller that compares the clock against those fields waits
 * between requests; on failure the previous data is kept. EventsNow, ActiveNotices and BellItems
 * rebuild their lists on every call from stored data and the current clock, so countdowns stay
 * current while painting. LoadVideoFile keeps a disk copy of the configured video, checked against
 * its MD5.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Microsoft.Win32;

namespace BelriNor
{
    public partial class LauncherForm : Form
    {
        /// <summary>
        /// Downloads the event timetable when HasEvents is set and replaces events with the parsed
        /// list; on failure the old list stays and only an error text and an earlier retry are set.
        /// </summary>
        void FetchEvents()
        {
            if (!HasEvents)
            {
                return;
            }
            // The next run is scheduled before the thread starts, so repeated calls within the
            // next ten minutes are held off while this request is still running.
            nextEvents = DateTime.Now.AddMinutes(10);
            // The URL is copied into a local so the thread does not read cfg later.
            string url = cfg.eventsUrl;
            new Thread(delegate()
            {
                try
                {
                    string json;
                    using (WebClient c = Util.Web())
                    {
                        json = c.DownloadString(Util.NoCache(url));
                    }
                    // The top level must be an object keyed by event id; any other JSON shape
                    // throws into the catch below.
                    var d = Util.Json().DeserializeObject(json) as Dictionary<string, object>;
                    if (d == null)
                    {
                        throw new Exception();
                    }
                    var list = new List<EvInfo>();
                    foreach (var kv in d)
                    {
                        var e = kv.Value as Dictionary<string, object>;
                        // Only entries with timeleft are kept; the other fields default to 0, and
                        // the name defaults to the key.
                        if (e == null || !e.ContainsKey("timeleft"))
                        {
                            continue;
                        }
                        // left0 is the seconds remaining as the server reported them; EventsNow
                        // subtracts time elapsed since e.at from it.
                        list.Add(new EvInfo {
                            id = kv.Key, name = e.ContainsKey("event") ? Convert.ToString(e["event"]) : kv.Key,
                            open = e.ContainsKey("opentime") ? Convert.ToInt32(e["opentime"]) : 0,
                            dur = e.ContainsKey("duration") ? Convert.ToInt32(e["duration"]) : 0,
                            offset = e.ContainsKey("offset") ? Convert.ToInt64(e["offset"]) : 0,
                            left0 = Convert.ToDouble(e["timeleft"])
                        });
                    }
                    Ui(delegate
                    {
                        // Every event is stamped with the same clock reading when the list is
                        // installed, which is the moment left0 counts from.
                        long now = clock.ElapsedMilliseconds;
                        foreach (EvInfo e in list)
                        {
                            e.at = now;
                        }
                        events = list;
                        // An empty but valid answer gets its own message, distinct from a download
                        // failure; a non-empty list clears any earlier error.
                        eventsErr = list.Count == 0 ? "La web no tiene eventos configurados." : null;
                    });
                }
                catch
                {
                    Ui(delegate
                    {
                        // Events already loaded are still shown, so the error text only appears
                        // when there is nothing to show.
                        if (events.Count == 0)
                        {
                            eventsErr = "No se pudieron cargar los horarios.";
                        }
                        // This overrides the ten-minute delay set earlier, so a failed fetch is
                        // retried after two minutes.
                        nextEvents = DateTime.Now.AddMinutes(2);
                    });
                }
            })
            {
                // A background thread does not keep the process alive if the form closes during a
                // download.
                IsBackground = true
            }.Start();
        }

        /* Ventana abierta: en curso primero, después las que están por llegar. */
        List<EvView> EventsNow()
        {
            // Builds one view per event with live seconds left and a state: 1 for entry open, 2
            // for in progress, 0 for upcoming.
            var r = new List<EvView>();
            long now = clock.ElapsedMilliseconds;
            foreach (EvInfo e in events)
            {
                // Example: left0 600 stamped at 1000 ms, read at 61000 ms, gives 600 - 60 = 540
                // seconds left.
                double left = e.left0 - (now - e.at) / 1000.0;
                // Repeating events wrap by whole cycles; with offset 3600, left -100 becomes 3500.
                if (e.offset > 0)
                {
                    while (left < 0) left += e.offset;      // las de ciclo largo se repiten
                }
                else
                {
                    // One-off events stop at zero instead of going negative.
                    left = Math.Max(0, left);
                }
                // spent is the time since the current cycle began; with offset 3600 and left 3500
                // it is 100 seconds.
                double spent = e.offset - left;
                // State 1 needs an open window and spent below it; state 2 applies only when there
                // is no open window but a duration that spent has not reached.
                int st = (e.open > 0 && spent < e.open) ? 1
                       : (e.open == 0 && e.dur > 0 && spent < e.dur) ? 2 : 0;
                // States 1 and 2 show a fixed label; state 0 shows the local start time from When.
                r.Add(new EvView { id = e.id, name = e.name, left = left, st = st,
                    sub = st == 2 ? "En curso" : st == 1 ? "Entrada abierta" : When(left) });
            }
            // Events with state 1 or 2 come first; within each group the soonest comes first, e.g.
            // 30 s before 900 s.
            r.Sort(delegate(EvView a, EvView b)
            {
                // Comparing b before a puts true ahead of false.
                int v = (b.st > 0).CompareTo(a.st > 0);
                return v != 0 ? v : a.left.CompareTo(b.left);
            });
            return r;
        }

        /* Hora en la hora local del PC. */
        static string When(double left)
        {
            // left is seconds from now, so the result is a wall-clock start time on this machine.
            DateTime t = DateTime.Now.AddSeconds(left);
            string hm = t.ToString("HH:mm");
            // Today and tomorrow get words; later days use the Days entry for DayOfWeek, where
            // Sunday is 0, plus day/month.
            return t.Date == DateTime.Today ? "Hoy " + hm
                 : t.Date == DateTime.Today.AddDays(1) ? "Mañana " + hm
                 : Days[(int)t.DayOfWeek] + " " + t.ToString("dd/MM") + " " + hm;
        }

        /// <summary>
        /// For Pro users with subscribed events, sends one notification per window for each
        /// subscribed event starting in 1 to 300 seconds.
        /// </summary>
        void CheckBells()
        {
            if (!Pro || prefs.bells.Count == 0)
            {
                return;
            }
            foreach (EvView e in EventsNow())
            {
                // Events that are already open or running, more than five minutes away, under a
                // second away, or not in prefs.bells are skipped.
                if (e.st != 0 || e.left > 300 || e.left < 1 || !prefs.bells.Contains(e.id))
                {
                    continue;
                }
                // The start time is recomputed on each check, so it can shift slightly between
                // calls.
                DateTime start = DateTime.Now.AddSeconds(e.left);
                DateTime prev;
                // belled keeps the last announced start per id; a start within 10 minutes of it
                // counts as the same window, so a shifting estimate does not notify twice.
                if (belled.TryGetValue(e.id, out prev) && Math.Abs((prev - start).TotalMinutes) < 10)
                {
                    continue;                    // esa ventana ya sonó
                }
                // The entry is updated before notifying, so the next check finds it.
                belled[e.id] = start;
                // Minutes are rounded with a floor of 1: 250 s gives 4, 20 s gives 1.
                Notify("⚔ " + e.name, "Empieza en " + Math.Max(1, (int)Math.Round(e.left / 60)) + " minutos.");
            }
        }

        /* ---------------- Avisos y mantenimiento en vivo ---------------- */
        bool Maint { get { return Pro && live != null && live.maint; } }

        /// <summary>
        /// Whole seconds since the Unix epoch in UTC, the scale used for notice ids, until and
        /// maintEnd.
        /// </summary>
        static long UnixNow()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// Reads aviso.json for Pro users with a base URL and applies it unless the read failed for
        /// a reason other than 404.
        /// </summary>
        void FetchNotice()
        {
            if (!Pro || string.IsNullOrEmpty(baseUrl))
            {
                return;
            }
            // Polls every 45 s while the window is shown and not minimised, and every 120 s
            // otherwise.
            nextNotice = DateTime.Now.AddSeconds(Visible && WindowState != FormWindowState.Minimized ? 45 : 120);
            string url = baseUrl + "aviso.json";
            new Thread(delegate()
            {
                LiveNotice n = null;
                // Stays true on success, so the parsed notice is applied, and also on a 404, which
                // applies null.
                bool noAviso = true;
                try
                {
                    string json;
                    using (WebClient c = Util.Web())
                    {
                        json = c.DownloadString(Util.NoCache(url));
                    }
                    n = Util.Json().Deserialize<LiveNotice>(json);
                }
                catch (WebException we)
                {
                    /* "No hay aviso" se nota por el 404; un corte o un json cortado
                       por el medio no cuentan, o se despierta el mantenimiento solo. */
                    var resp = we.Response as HttpWebResponse;
                    // Timeouts, refused connections and other HTTP errors leave noAviso false, so
                    // the current notice and maintenance state stay unchanged.
                    noAviso = resp != null && resp.StatusCode == HttpStatusCode.NotFound;
                }
                catch
                {
                    // Parse errors and other exceptions also keep the current state.
                    noAviso = false;
                }
                if (noAviso)
                {
                    // n is null after a 404, so live is cleared and any maintenance ends.
                    Ui(delegate { ApplyNotice(n); });
                }
            })
            {
                IsBackground = true
            }.Start();
        }

        /* Todos los avisos que siguen vigentes, el más nuevo el primero. */
        List<NoticeItem> ActiveNotices()
        {
            // Returns an empty list for non-Pro users or when no notice has been loaded.
            var list = new List<NoticeItem>();
            if (!Pro || live == null)
            {
                return list;
            }
            long now = UnixNow();
            // live.list takes precedence; otherwise the single-notice fields are wrapped as one
            // item so both formats go through the same filter.
            var all = live.list != null ? live.list
                : new List<NoticeItem>(new[] { new NoticeItem { id = live.id, text = live.text, until = live.until } });
            foreach (NoticeItem n in all)
            {
                // id doubles as the send time in Unix seconds, so a zero id or empty text cannot
                // be shown or timed.
                if (n == null || n.id == 0 || string.IsNullOrEmpty(n.text))
                {
                    continue;
                }
                // A maintenance-start notice is dropped once the maint flag is off, and an end
                // notice while it is still on, so no card contradicts the flag.
                if (!live.maint && n.text.StartsWith("Servidor en mantenimiento")) continue;
                if (live.maint && n.text.StartsWith("Mantenimiento terminado")) continue;
                /* Manda la fecha de caducidad que grabó el servidor. Registros viejos
                   sin until conservan el tope de media hora desde que se envían. */
                if (now >= (n.until > 0 ? n.until : n.id + 30 * 60)) continue;
                // Example without until: id 1000 stays listed until UnixNow reaches 2800.
                list.Add(n);
            }
            // Sorting by id descending puts the most recently sent first.
            list.Sort(delegate(NoticeItem a, NoticeItem b) { return b.id.CompareTo(a.id); });
            return list;
        }

        /// <summary>
        /// Installs a new notice set and raises at most one desktop notification for what changed.
        /// </summary>
        void ApplyNotice(LiveNotice n)
        {
            // The maintenance state is read before live is replaced, so the transition can be
            // detected.
            bool was = Maint;
            live = n;
            // Only notices newer than the last one shown count; because the list is newest first,
            // nuevos[0] is the latest.
            List<NoticeItem> nuevos = ActiveNotices().FindAll(delegate(NoticeItem it) { return it.id > prefs.lastNotice; });
            if (nuevos.Count > 0)
            {
                noticeText = nuevos[0].text;
                noticeAt = DateTime.Now;
                // A single new notice shows its text; several show the count followed by the
                // newest text.
                NotifyWin(cfg.name, nuevos.Count == 1 ? nuevos[0].text
                    : nuevos.Count + " avisos nuevos. " + nuevos[0].text);
                // Saving the newest id marks every older one as seen, and writing prefs to disk
                // keeps notices from repeating after a restart.
                prefs.lastNotice = nuevos[0].id;
                Store.SavePrefs(dataDir, prefs);
            }
            else if (!was && Maint)
            {
                // A maintenance start is announced only when no new notice was shown in the same
                // update.
                NotifyWin(cfg.name, "Servidor en mantenimiento"
                    + (string.IsNullOrEmpty(live.maintText) ? "." : ": " + live.maintText));
            }
            else if (was && !Maint)
            {
                // The end of maintenance gets both an in-window toast and a desktop notification.
                Toast("El mantenimiento ha terminado: ya puedes jugar");
                NotifyWin(cfg.name, "El mantenimiento ha terminado: ya puedes jugar.");
            }
        }

        /* Cosas que merece la pena leer manda una campanita a la derecha. */
        List<BellItem> BellItems()
        {
            // Order is maintenance first, then active notices newest first, then the pending
            // patch; PaintBell counts this list for its badge.
            var r = new List<BellItem>();
            if (Maint)
            {
                // The subtitle comes from MaintLeft, so it shows the live countdown while
                // painting.
                r.Add(new BellItem { tag = "MANTENIMIENTO", text = string.IsNullOrEmpty(live.maintText) ? "Servidor en mantenimiento" : live.maintText,
                    sub = "JUGAR " + MaintLeft(), c = Color.FromArgb(239, 68, 68) });
            }
            foreach (NoticeItem n in ActiveNotices())
            {
                // End-of-maintenance notices get a green server-open card; every other notice is a
                // plain orange one.
                if (n.text.StartsWith("Mantenimiento terminado"))
                {
                    r.Add(new BellItem { tag = "SERVIDOR ABIERTO", text = n.text,
                        sub = "A las " + FromUnix(n.id).ToString("HH:mm"), c = Color.FromArgb(34, 197, 94) });
                }
                else
                {
                    // The visible-until time uses the same expiry rule as ActiveNotices, so the
                    // card and the filter agree.
                    r.Add(new BellItem { tag = "AVISO", text = n.text,
                        sub = "Enviado a las " + FromUnix(n.id).ToString("HH:mm")
                            + " · visible hasta las " + FromUnix(n.until > 0 ? n.until : n.id + 30 * 60).ToString("HH:mm"),
                        c = Color.FromArgb(255, 122, 61) });
                }
            }
            // preInfo, when set, adds a card saying the current version keeps being played until
            // then.
            if (preInfo != null)
            {
                r.Add(new BellItem { tag = "PARCHE", text = preInfo,
                    sub = "Hasta entonces juegas con la versión actual", c = Color.FromArgb(96, 165, 250) });
            }
            return r;
        }

        /// <summary>
        /// Draws the round bell button at the right edge with its badge and registers its click
        /// zone; t drives the swing animation.
        /// </summary>
        void PaintBell(Graphics g, float t, float right)
        {
            if (!Pro)
            {
                return;
            }
            List<BellItem> items = BellItems();
            // bellR is stored on the form because PaintBellList places the drop-down under it and
            // hover is compared against it.
            bellR = new Rectangle((int)right - 40, 20, 32, 32);
            // Hover is detected by matching the hovered zone's rectangle to the bell rectangle.
            bool over = hover != null && hover.r == bellR;
            // Background alpha is 240 while open, 225 on hover and 185 at rest.
            using (GraphicsPath p = Round(bellR, 16))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(bellOpen ? 240 : (over ? 225 : 185), 10, 14, 22)))
            using (Pen pen = new Pen(bellOpen ? Color.FromArgb(160, 255, 160, 60) : Color.FromArgb(40, 255, 255, 255)))
            {
                g.FillPath(b, p);
                g.DrawPath(pen, p);
            }
            // The state is saved so the translate and rotate apply only to the bell shape and are
            // undone by Restore.
            GraphicsState st = g.Save();
            float cx = bellR.X + 16, cy = bellR.Y + 9;       // la campanita, un poco más arriba del centro
            g.TranslateTransform(cx, cy);
            /* Mueve la campana mientras haya algo pendiente. */
            if (items.Count > 0 && prefs.motion)
            {
                // sin(6t) swings the bell and max(0, sin(0.9t)) gates it, giving bursts of up to
                // 12 degrees separated by still pauses while the gate is zero.
                g.RotateTransform((float)(Math.Sin(t * 6) * Math.Max(0, Math.Sin(t * 0.9)) * 12));
            }
            using (GraphicsPath pth = new GraphicsPath())
            {
                // Coordinates are relative to (cx, cy): two curves form the cup and the flared rim
                // closes at y 13.
                pth.AddBezier(-6.5f, 11, -6.5f, 2, -5f, 0, 0, 0); /* copa */
                pth.AddBezier(0, 0, 5f, 0, 6.5f, 2, 6.5f, 11);
                pth.AddLine(6.5f, 11, 8, 13);
                pth.AddLine(8, 13, -8, 13);
                pth.CloseFigure();
                // The bell turns gold when there is something pending, the pointer is over it, or
                // the list is open.
                using (SolidBrush b = new SolidBrush(items.Count > 0 || over || bellOpen ? Color.FromArgb(255, 205, 120) : TextSoft))
                {
                    g.FillPath(b, pth);
                }
            }
            using (SolidBrush b = new SolidBrush(items.Count > 0 || over || bellOpen ? Color.FromArgb(255, 205, 120) : TextSoft))
            {
                g.FillEllipse(b, -2.2f, 13.5f, 4.4f, 4.4f);   /* pestañita abajo */
                g.FillEllipse(b, -1.3f, -2.2f, 2.6f, 2.6f);   /* asita */
            }
            g.Restore(st);
            if (items.Count > 0)
            {
                // The 16-pixel red dot overlaps the top-right corner of the button.
                RectangleF dot = new RectangleF(bellR.Right - 13, bellR.Y - 3, 16, 16);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(239, 68, 68))) g.FillEllipse(b, dot);
                using (Pen p = new Pen(Color.FromArgb(10, 14, 22), 1.5f)) g.DrawEllipse(p, dot);
                using (StringFormat f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    // Counts above nine show as 9+ so the text fits the dot.
                    g.DrawString(items.Count > 9 ? "9+" : items.Count.ToString(), fTag, Brushes.White, new RectangleF(dot.X, dot.Y + 0.5f, dot.Width, dot.Height), f);
                }
            }
            // Clicking the bell toggles the drop-down, which is drawn by PaintBellList.
            zones.Add(new Zone(bellR, delegate { bellOpen = !bellOpen; }, null));
        }

        /* Desplegable de la campanita: cada aviso en su tarjeta, con hora y último. */
        void PaintBellList(Graphics g)
        {
            // Draws the drop-down only while bellOpen is set and the user is Pro; each card's
            // height depends on how much text it has.
            if (!bellOpen || !Pro)
            {
                return;
            }
            List<BellItem> items = BellItems();
            // pw is the panel width and row the minimum card height.
            int pw = 390, row = 58;
            int top = bellR.Bottom + 8;
            /* Los textos largos (el de mantenimiento sobre todo) se cortaban sin verse entero:
               cada tarjeta crece a su medida, hasta un máximo con recorte con «…». */
            List<int> sizes = new List<int>();
            // Height per card body: space below the panel minus 70, split between items, minus 34
            // for the card header, never under 60; with H 600, top 60 and 3 items it is 122.
            int maxBody = Math.Max(60, (H - top - 70) / Math.Max(1, items.Count) - 34);
            using (StringFormat probe = new StringFormat())
            foreach (BellItem it in items)
            {
                // The measuring width pw - 38 equals the text rectangle width used below, so the
                // line count matches what gets drawn.
                SizeF full = g.MeasureString(it.text ?? "", fBtn, pw - 16 - 22, probe);
                // Lines are capped at 6; subtracting 0.05 keeps a height just over a whole line
                // from counting an extra line.
                int lines = Math.Min(6, Math.Max(1, (int)Math.Ceiling(full.Height / fBtn.GetHeight(g) - 0.05)));
                // Card height is the 34-pixel header plus the body plus 4, never below row.
                sizes.Add(Math.Max(row, 34 + Math.Min(maxBody, (int)Math.Ceiling(lines * fBtn.GetHeight(g))) + 4));
            }
            int bodyTotal = 0; foreach (int s in sizes) bodyTotal += s;
            // 44 pixels of panel header, the cards, and 6 pixels of bottom margin; with no items
            // one row holds the empty message.
            int ph = 44 + (items.Count == 0 ? row : bodyTotal) + 6;
            // The panel aligns 20 pixels past the bell's right edge but never extends beyond x
            // 944.
            int left = Math.Min(944 - pw, bellR.Right - pw + 20);
            Rectangle r = new Rectangle(left, top, pw, ph);
            // The whole-window zone closes the list, the panel zone does nothing, and the bell
            // zone also closes it.
            zones.Add(new Zone(new Rectangle(0, 0, W, H), delegate { bellOpen = false; }, null));
            zones.Add(new Zone(r, delegate { }, null));                    // se queda abierto con el panel quieto
            zones.Add(new Zone(bellR, delegate { bellOpen = false; }, null));
            using (GraphicsPath sh = Round(Rectangle.Inflate(r, 4, 4), 18))
            using (SolidBrush w = new SolidBrush(Color.FromArgb(70, 0, 0, 0))) g.FillPath(w, sh);
            using (GraphicsPath p = Round(r, 14))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(248, 13, 17, 26)))
            using (Pen pen = new Pen(Color.FromArgb(46, 255, 255, 255)))
            {
                g.FillPath(b, p);
                g.DrawPath(pen, p);
            }
            g.DrawString("AVISOS DEL SERVIDOR", fTab, Brushes.White, left + 14, top + 13);
            using (SolidBrush b = new SolidBrush(TextDim))
            using (StringFormat f = new StringFormat { Alignment = StringAlignment.Far })
            {
                // The counter is right-aligned on the title line and left blank when empty.
                g.DrawString(items.Count == 0 ? "" : items.Count + (items.Count == 1 ? " activo" : " activos"),
                    fSmall, b, new RectangleF(left, top + 13, pw - 14, 20), f);
            }
            int y = top + 40;
            if (items.Count == 0)
            {
                using (SolidBrush b = new SolidBrush(TextSoft))
                using (StringFormat f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    g.DrawString("No hay avisos activos ahora mismo.", fSmall, b, new RectangleF(left, y, pw, row), f);
                }
                return;
            }
            for (int i = 0; i < items.Count; i++)
            {
                BellItem it = items[i];
                // Each card is 6 pixels shorter than its slot, leaving a gap before the next.
                Rectangle cr = new Rectangle(left + 8, y, pw - 16, sizes[i] - 6);
                using (GraphicsPath cp = Round(cr, 10))
                using (SolidBrush cb = new SolidBrush(Color.FromArgb(150, 24, 31, 46))) g.FillPath(cb, cp);
                // A 3-pixel bar in the item colour marks the card's left edge.
                using (SolidBrush sb = new SolidBrush(it.c)) g.FillRectangle(sb, cr.X, cr.Y + 8, 3, cr.Height - 16);
                // The badge width is fitted to the tag text plus 10 pixels of padding.
                float badge = g.MeasureString(it.tag, fTag).Width + 10;
                RectangleF br = new RectangleF(cr.X + 12, cr.Y + 7, badge, 15);
                using (GraphicsPath bp = RoundF(br, 4))
                using (SolidBrush bb = new SolidBrush(Color.FromArgb(50, it.c))) g.FillPath(bb, bp);
                using (SolidBrush tb = new SolidBrush(it.c))
                using (StringFormat f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    g.DrawString(it.tag, fTag, tb, new RectangleF(br.X, br.Y + 0.5f, br.Width, br.Height), f);
                }
                using (StringFormat f = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                using (SolidBrush b = new SolidBrush(TextDim))
                {
                    // The subtitle takes the space right of the badge on one line, with an
                    // ellipsis when it runs long.
                    g.DrawString(it.sub, fSmall, b, new RectangleF(br.Right + 8, cr.Y + 6, cr.Right - br.Right - 14, 18), f);
                }
                using (StringFormat f = new StringFormat { Trimming = StringTrimming.EllipsisWord })
                {
                    // The body gets an ellipsis at a word boundary when it is taller than the
                    // capped card.
                    g.DrawString(it.text ?? "", fBtn, Brushes.White, new RectangleF(cr.X + 12, cr.Y + 26, cr.Width - 22, cr.Height - 30), f);
                }
                y += sizes[i];
            }
        }

        /// <summary>
        /// Time to the end of maintenance: no end time gives en curso, a passed end gives
        /// terminando…, otherwise a countdown.
        /// </summary>
        string MaintLeft()
        {
            if (live == null || live.maintEnd <= 0)
            {
                return "en curso";
            }
            long secs = live.maintEnd - UnixNow();
            return secs <= 0 ? "terminando…" : "vuelve en " + Countdown(secs);
        }

        /* El vídeo se guarda en disco y se comprueba con su MD5: si la web lo
           cambia, se baja otra vez, y si no, se abre el del disco sin esperar a la red. */
        string LoadVideoFile(LauncherConfig c)
        {
            // Returns the path of a usable local video, or null when none is configured or none
            // could be obtained.
            if (string.IsNullOrEmpty(c.video))
            {
                return null;
            }
            // The local name is video_ plus the file name, so two remote paths with the same file
            // name share one copy.
            string local = Path.Combine(dataDir, "video_" + Path.GetFileName(c.video));
            try
            {
                // Without a configured MD5 the copy is never trusted and is downloaded again on
                // each call.
                bool have = File.Exists(local) && !string.IsNullOrEmpty(c.videoMd5)
                    && Util.Md5File(local) == c.videoMd5.ToLowerInvariant();
                if (!have)
                {
                    using (WebClient wc = Util.Web())
                    {
                        // The MD5 in the query gives a changed file a new URL, and the download
                        // goes to .tmp so a partial file never replaces the good copy.
                        wc.DownloadFile(baseUrl + Util.UrlPath(c.video) + "?v=" + (c.videoMd5 ?? ""), local + ".tmp");
                    }
                    // A download that does not match the MD5 is discarded and the previous copy,
                    // if any, is kept.
                    if (!string.IsNullOrEmpty(c.videoMd5) && Util.Md5File(local + ".tmp") != c.videoMd5.ToLowerInvariant())
                    {
                        File.Delete(local + ".tmp");
                        return File.Exists(local) ? local : null;
                    }
                    // File.Move throws when the target exists, so the old copy is removed first.
                    if (File.Exists(local))
                    {
                        File.Delete(local);
                    }
                    File.Move(local + ".tmp", local);
                }
                return local;
            }
            catch
            {
                // On any error the existing copy is used even if it is outdated, or null if there
                // is none.
                return File.Exists(local) ? local : null;
            }
        }

        /* Activo de verdad: hay archivo y el jugador no lo ha apagado. */
        bool VideoOn { get { return video != null && Pro && prefs.motion; } }

        /* ------------------- Panel del servidor (conector v2) ------------------- */
        /* La base del conector se saca de las URL que ya conoce el launcher: no
           hay que guardar una dirección aparte ni tocar el servidor. */
        string ConnectorBase()
        {
            // Returns the first of these four URLs, in order, that contains the connector script
            // name after its first character, cut just after that name.
            foreach (string u in new[] { cfg.webApi, cfg.playersUrl, cfg.accountApi, cfg.newsUrl })
            {
                if (string.IsNullOrEmpty(u)) continue;
                int i = u.IndexOf("ixveriaer.php", StringComparison.OrdinalIgnoreCase);
                if (i > 0)
                {
                    // Everything after the script name, such as a query string, is dropped so new
                    // actions can be appended.
                    return u.Substring(0, i + "ixveriaer.php".Length);
                }
            }
            return null;
        }

        /// <summary>
        /// Downloads text with the no-cache form of the URL; exceptions reach the caller.
        /// </summary>
        static string GetText(string url)
        {
            using (WebClient c = Util.Web())
            {
                return c.DownloadString(Util.NoCache(url));
            }
        }

        /* El panel del servidor sólo aparece si se conoce el conector. */
        bool HasServerPanel { get { return Pro && ConnectorBase() != null; } }

        /// <summary>
        /// Loads server statistics from the connector; on failure it checks the connector version
        /// to choose the message.
        /// </summary>
        void FetchServer()
        {
            string b = ConnectorBase();
            if (b == null) return;
            // The next run is two minutes away whether this fetch succeeds or fails.
            nextSrv = DateTime.Now.AddMinutes(2);
            new Thread(delegate()
            {
                try
                {
                    var d = Util.Json().DeserializeObject(GetText(b + "?action=server")) as Dictionary<string, object>;
                    // online is the only required key; without it the fetch is treated as failed.
                    if (d == null || !d.ContainsKey("online")) throw new Exception();
                    var s = new SrvInfo {
                        online = Convert.ToInt32(d["online"]),
                        peak = d.ContainsKey("peak") ? Convert.ToInt32(d["peak"]) : 0,
                        time = d.ContainsKey("time") ? Convert.ToString(d["time"]) : ""
                    };
                    // history is an array of pairs; the second element of each pair is kept as the
                    // value.
                    var hist = d.ContainsKey("history") ? d["history"] as object[] : null;
                    if (hist != null)
                    {
                        foreach (object o in hist)
                        {
                            var p = o as object[];
                            if (p != null && p.Length > 1) s.hist.Add(Convert.ToInt32(p[1]));
                        }
                    }
                    /* Castillo: el maestro que lo lleva y los miembros. */
                    var cs = d.ContainsKey("castle") ? d["castle"] as Dictionary<string, object> : null;
                    if (cs != null)
                    {
                        // guild is read without a key check, so a castle object lacking it sends
                        // the whole fetch to the catch.
                        s.guild = Convert.ToString(cs["guild"]);
                        s.master = cs.ContainsKey("master") ? Convert.ToString(cs["master"]) : "";
                        s.members = cs.ContainsKey("members") ? Convert.ToInt32(cs["members"]) : 0;
                    }
                    /* Clasificación: topKind dice de qué clase es la lista que llegó. */
                    if (d.ContainsKey("topKind")) s.topKind = Convert.ToString(d["topKind"]);
                    // Each ranking row must carry name, cls, level and resets, or the fetch fails.
                    var top = d.ContainsKey("top") ? d["top"] as object[] : null;
                    if (top != null)
                    {
                        foreach (object o in top)
                        {
                            var p = o as Dictionary<string, object>;
                            if (p != null)
                            {
                                s.top.Add(new TopRow {
                                    name = Convert.ToString(p["name"]), cls = Convert.ToString(p["cls"]),
                                    level = Convert.ToInt32(p["level"]), resets = Convert.ToInt32(p["resets"])
                                });
                            }
                        }
                    }
                    // A successful read replaces the panel data and clears any error.
                    Ui(delegate { srv = s; srvErr = null; });
                }
                catch
                {
                    /* El mensaje distingue un conector viejo de una web caída. */
                    int v = 0;
                    try
                    {
                        // The info action reports the connector version; any failure here leaves v
                        // at 0.
                        var p = Util.Json().DeserializeObject(GetText(b + "?action=info")) as Dictionary<string, object>;
                        if (p != null && p.ContainsKey("connector")) v = Convert.ToInt32(p["connector"]);
                    }
                    catch
                    {
                    }
                    // Versions 1 and 2 get the upgrade message; 0 or 3 and above get the generic
                    // retry message.
                    string why = v > 0 && v < 3
                        ? "Panel del servidor no disponible todavía:\nla web tiene que actualizar su conector (v" + v + " → v3)."
                        : "No se pudo leer el panel del servidor.\nSe vuelve a intentar en 2 minutos.";
                    // Earlier data stays on screen; the error only appears when nothing has been
                    // loaded yet.
                    Ui(delegate { if (srv == null) srvErr = why; });
                }
            })
            {
                IsBackground = true
            }.Start();
        }
    }
}
