/*
 * Draws several panels of the launcher's custom-painted form and runs the background work behind
 * them. The panels are a server status card with a player history chart and top list, a list of
 * followed characters, a vote menu and a patch-notes overlay. Paint methods add click rectangles
 * to zones as they draw, and hover highlighting compares hover.r with those same rectangles, so
 * layout and hit testing stay tied together. Character data is fetched on a worker thread and
 * passed to CharUpdate through Ui, which compares each result with the previous one to raise level
 * and reset alerts. Clicks change prefs (the follow list, vote timestamps and notesSeen), and each
 * change is saved right away with Store.SavePrefs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BelriNor
{
    public partial class LauncherForm : Form
    {
        private void PaintServer(Graphics g, int x, int y, int w)
        {
            // With no server data yet, a fixed 60-pixel card shows srvErr if it is set, or a
            // loading text, and nothing else is drawn.
            if (srv == null)
            {
                Rectangle wr = new Rectangle(x, y, w, 60);
                Glass(g, wr, 14, 175, 30);
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (var b = new SolidBrush(TextSoft)) g.DrawString(srvErr ?? "Cargando…", fSmall, b, wr, sf);
                return;
            }
            // The card height is 100 for the header and chart, plus 26 for each row, plus 10 of
            // padding. There are two fixed rows plus up to three top entries, so 5 top entries
            // give 100 + 26*5 + 10 = 240.
            int top = Math.Min(3, srv.top.Count);
            int h = 100 + 26 * (2 + top) + 10;
            Rectangle r = new Rectangle(x, y, w, h);
            Glass(g, r, 14, 175, 30);
            int cy = y + 10;
            g.DrawString(srv.online.ToString(), fNum30, Brushes.White, x + 10, cy - 4);
            // The caption starts just past the measured width of the big online number, so it
            // follows the number however many digits it has.
            using (var b = new SolidBrush(TextDim))
                g.DrawString("jugadores ahora · pico hoy " + srv.peak, fSmall, b, x + 14 + g.MeasureString(srv.online.ToString(), fNum30).Width, cy + 12);
            cy += 40;
            var chart = new RectangleF(x + 12, cy, w - 24, 46);
            // The x positions divide by vals.Count - 1, so at least two points are needed. With
            // fewer than two history samples, the current count is drawn twice as a flat line.
            var vals = srv.hist.Count > 1 ? srv.hist : new List<int> { srv.online, srv.online };
            // mx starts at 1 so all-zero history never divides by zero. The highest value reaches
            // 92% of the chart height: for {10, 20} at height 46, the 20 sits 42.32 above the
            // bottom.
            float mx = 1;
            foreach (int v in vals) mx = Math.Max(mx, v);
            var pts = new List<PointF>();
            for (int i = 0; i < vals.Count; i++)
                pts.Add(new PointF(chart.X + chart.Width * i / (vals.Count - 1), chart.Bottom - chart.Height * 0.92f * vals[i] / mx));
            Color lineColor = Color.FromArgb(61, 220, 151);
            using (var path = new GraphicsPath())
            {
                // The fill shape follows the line, drops from the last point to the bottom-right
                // corner, runs back to the bottom-left and closes, which shades the area under the
                // curve.
                path.AddLines(pts.ToArray()); path.AddLine(pts[pts.Count - 1], new PointF(chart.Right, chart.Bottom)); path.AddLine(new PointF(chart.Right, chart.Bottom), new PointF(chart.X, chart.Bottom)); path.CloseFigure();
                using (var br = new SolidBrush(Color.FromArgb(36, lineColor))) g.FillPath(br, path);
            }
            using (var pen = new Pen(lineColor, 1.8f)) g.DrawLines(pen, pts.ToArray());
            PointF last = pts[pts.Count - 1];
            // The dot marks the newest sample, which is always at the right edge.
            using (var br = new SolidBrush(lineColor)) g.FillEllipse(br, last.X - 3, last.Y - 3, 6, 6);
            cy += 52;
            // The lambda captures cy and moves it down 26 per call, so the order of the row calls
            // sets the layout and matches the 26-per-row term in h.
            Action<string, string> row = (k, v) =>
            {
                Row(g, x + 12, cy, w - 24, k, v); cy += 26;
            };
            row("Castle Siege", string.IsNullOrEmpty(srv.guild) ? "Sin dueño" : srv.guild);
            row("Hora del servidor", srv.time);
            for (int i = 0; i < Math.Min(3, srv.top.Count); i++)
            {
                var t = srv.top[i];
                // A topKind of "resets" ranks by resets; any other value shows the level instead.
                row((i + 1) + ". " + t.name, srv.topKind == "resets" ? t.resets + " resets · " + Short(t.cls) : "nivel " + t.level + " · " + Short(t.cls));
            }
        }
        /// <summary>
        /// Abbreviates a class name of two or more words to the uppercased first letters of its
        /// first two words, so "Dark Knight" gives "DK". A single word comes back unchanged, and
        /// null or empty gives "".
        /// </summary>
        private static string Short(string cls)
        {
            if (string.IsNullOrEmpty(cls)) return "";
            string[] w = cls.Split(' ');
            return w.Length > 1 ? (w[0].Substring(0, 1) + w[1].Substring(0, 1)).ToUpperInvariant() : cls;
        }
        private bool HasFollow { get { return Pro && ConnectorBase() != null; } }
        /// <summary>
        /// Exits without a connector or with nothing followed. It schedules the next fetch 3
        /// minutes out while instances exist or the window is minimized, and 5 minutes out
        /// otherwise.
        /// </summary>
        private void FetchChars()
        {
            string cb = ConnectorBase();
            if (cb == null || prefs.follow.Count == 0) return;
            nextChars = DateTime.Now.AddMinutes(instances.Count > 0 || WindowState == FormWindowState.Minimized ? 3 : 5);
            // The worker iterates this copy, so edits to prefs.follow on the UI side don't touch
            // the list being walked.
            List<string> names = new List<string>(prefs.follow);
            // One background thread requests the names one after another; each result is handed on
            // as soon as it arrives.
            new Thread(() =>
            {
                foreach (string nm in names)
                {
                    CharInfo ci;
                    try
                    {
                        // A response that isn't a dictionary, or that lacks one of these keys,
                        // throws and ends in the general catch with the generic no-data message.
                        Dictionary<string, object> o = Util.Json().DeserializeObject(GetText(cb + "?action=char&name=" + Uri.EscapeDataString(nm))) as Dictionary<string, object>;
                        ci = new CharInfo
                        {
                            name = Convert.ToString(o["name"]), cls = Convert.ToString(o["cls"]), level = Convert.ToInt32(o["level"]),
                            resets = Convert.ToInt32(o["resets"]), online = Convert.ToBoolean(o["online"])
                        };
                    }
                    catch (WebException ex)
                    {
                        // HTTP 404 means the character doesn't exist. HTTP 400 for a name of at
                        // most 10 characters, which the local name rule allows, points to an
                        // outdated connector. Any other failure shows the generic message.
                        var resp = ex.Response as HttpWebResponse;
                        ci = new CharInfo
                        {
                            name = nm,
                            err = resp != null && resp.StatusCode == HttpStatusCode.NotFound ? "No existe ese personaje"
                                : resp != null && resp.StatusCode == HttpStatusCode.BadRequest && nm.Length <= 10 ? "La web tiene que actualizar su conector" : "Sin datos del servidor"
                        };
                    }
                    catch { ci = new CharInfo { name = nm, err = "Sin datos del servidor" }; }
                    CharInfo c = ci;
                    string key = nm;
                    // Every name produces exactly one CharUpdate call, whether it succeeded or
                    // failed.
                    Ui(() => CharUpdate(key, c));
                }
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Alerts fire only when alerts are on and both the new and the stored record succeeded, so
        /// the first fetch of a name only stores it. A rise in resets sends only the reset notice.
        /// Otherwise every threshold crossed sends a notice: was 148, now 152 with levels {150,
        /// 200} sends one notice for 150.
        /// </summary>
        private void CharUpdate(string key, CharInfo now)
        {
            CharInfo was;
            if (now.err == null && prefs.alerts && chars.TryGetValue(key, out was) && was.err == null)
            {
                if (now.resets > was.resets) Notify("¡Reset!", now.name + " ha hecho reset (" + now.resets + ").");
                else foreach (int lv in cfg.alertLevels ?? new List<int>())
                        if (was.level < lv && now.level >= lv) Notify("¡Nivel " + lv + "!", now.name + " ha llegado a nivel " + now.level + ".");
            }
            // Failed results are stored too, so after an error the next success has nothing valid
            // to compare against and raises no alert.
            chars[key] = now;
        }
        private void FollowAdd()
        {
            // The limit of 3 matches the check that hides the add button in PaintFollow.
            if (prefs.follow.Count >= 3) { Toast("Puedes seguir hasta 3 personajes"); return; }
            string nm = Ask("Seguir personaje", "Nombre del personaje (como sale en el juego):");
            if (string.IsNullOrEmpty(nm)) return;
            nm = nm.Trim();
            // The name must be 1 to 10 letters, digits, underscores, hyphens or square brackets,
            // which matches the dialog's MaxLength of 10.
            if (!Regex.IsMatch(nm, "^[A-Za-z0-9_\\-\\[\\]]{1,10}$")) { Toast("Nombre no válido"); return; }
            // A duplicate that differs only in case is ignored silently.
            if (prefs.follow.Exists(delegate(string s) { return string.Equals(s, nm, StringComparison.OrdinalIgnoreCase); })) return;
            // Saving happens before the fetch, and FetchChars requests every followed name, not
            // only the new one.
            prefs.follow.Add(nm); Store.SavePrefs(dataDir, prefs); FetchChars();
        }
        private void PaintFollow(Graphics g, int x, int y, int w)
        {
            // Iterates a copy of the list, since the remove zones registered below edit
            // prefs.follow.
            foreach (string nm in new List<string>(prefs.follow))
            {
                Rectangle r = new Rectangle(x, y, w, 52);
                CharInfo c;
                // c stays null until the first result arrives for this name, which shows the
                // loading text.
                chars.TryGetValue(nm, out c);
                // Online characters draw the glass with 90 as the last argument instead of 30.
                Glass(g, r, 11, 185, c != null && c.online ? 90 : 30);
                Rectangle av = new Rectangle(x + 9, y + 9, 34, 34);
                using (GraphicsPath p = Round(av, 9))
                {
                    using (var br = new LinearGradientBrush(av, Color.FromArgb(59, 42, 107), Color.FromArgb(26, 20, 48), 45f)) g.FillPath(br, p);
                    using (var pen = new Pen(Color.FromArgb(111, 91, 214))) g.DrawPath(pen, p);
                }
                string ini = nm.Length >= 2 ? nm.Substring(0, 2).ToUpperInvariant() : nm.ToUpperInvariant();
                using (var f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (var b = new SolidBrush(Color.FromArgb(207, 196, 255))) g.DrawString(ini, fTag, b, av, f);
                // After a successful fetch the server's name is shown, and the stored name
                // otherwise.
                g.DrawString(c != null && c.err == null ? c.name : nm, fBtn, Brushes.White, x + 52, y + 8);
                string sub = c == null ? "Cargando…" : (c.err ?? c.cls + (c.online ? " · en juego" : ""));
                using (var b = new SolidBrush(c != null && c.online ? Color.FromArgb(61, 220, 151) : TextDim)) g.DrawString(sub, fFoot, b, x + 52, y + 28);
                if (c != null && c.err == null)
                {
                    using (var f = new StringFormat { Alignment = StringAlignment.Far })
                        g.DrawString(c.level.ToString(), fNum19, Brushes.White, new RectangleF(x, y + 6, w - 34, 24), f);
                    using (var f = new StringFormat { Alignment = StringAlignment.Far })
                    using (var b = new SolidBrush(TextDim)) g.DrawString("nivel · " + c.resets + " resets", fFoot, b, new RectangleF(x, y + 30, w - 34, 18), f);
                }
                // The hover check only works if this rectangle comes out identical on every paint,
                // because hover.r is compared by equality.
                Rectangle x2 = new Rectangle(r.Right - 26, y + 15, 20, 20);
                bool xh = hover != null && hover.r == x2;
                using (var pen = new Pen(xh ? Color.White : Color.FromArgb(120, 130, 146), 1.3f))
                { g.DrawLine(pen, x2.X + 6, x2.Y + 6, x2.Right - 6, x2.Bottom - 6); g.DrawLine(pen, x2.Right - 6, x2.Y + 6, x2.X + 6, x2.Bottom - 6); }
                string nn = nm;
                // Removing a name also drops its cached info so it can't reappear, then saves.
                zones.Add(new Zone(x2, () => { prefs.follow.Remove(nn); chars.Remove(nn); Store.SavePrefs(dataDir, prefs); }, null));
                y += 58;
            }
            // The add button shows only below 3 names, matching FollowAdd's limit.
            if (prefs.follow.Count < 3)
            {
                Rectangle add = new Rectangle(x, y, w, 34);
                bool ah = hover != null && hover.r == add;
                using (GraphicsPath ap = Round(add, 10))
                {
                    using (var br = new SolidBrush(Color.FromArgb(ah ? 220 : 150, 10, 14, 22))) g.FillPath(br, ap);
                    using (var pen = new Pen(Color.FromArgb(ah ? 160 : 70, 255, 255, 255)) { DashPattern = new float[] { 4, 3 } }) g.DrawPath(pen, ap);
                }
                using (var f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (var b = new SolidBrush(ah ? Color.White : TextSoft)) g.DrawString("+  Seguir personaje", fBtn, b, add, f);
                zones.Add(new Zone(add, FollowAdd, null));
                y += 40;
            }
            using (var b = new SolidBrush(TextDim)) g.DrawString("Sin contraseña: solo el nombre. Te avisa al subir de nivel o hacer reset.", fFoot, b, new RectangleF(x + 2, y, w, 34));
        }
        /// <summary>
        /// Shows a modal input box centred on the form. It returns the typed text on OK and null on
        /// Cancel or close. The text is read before the finally block disposes the dialog.
        /// </summary>
        private string Ask(string title, string label)
        {
            Form d = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, BackColor = Color.FromArgb(14, 19, 29), ForeColor = Color.FromArgb(242, 238, 230), Font = new Font("Segoe UI", 10f), AutoScaleDimensions = new SizeF(96f, 96f), AutoScaleMode = AutoScaleMode.Dpi, ClientSize = new Size(340, 130) };
            try
            {
                d.Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(16, 14), ForeColor = Color.FromArgb(154, 163, 181) });
                TextBox box = new TextBox { Location = new Point(16, 40), Width = 308, MaxLength = 10, BackColor = Color.FromArgb(21, 27, 40), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
                Button ok = new Button { Text = "Seguir", Location = new Point(224, 82), Size = new Size(100, 32), DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, BackColor = accent, ForeColor = Color.FromArgb(20, 14, 2) };
                ok.FlatAppearance.BorderSize = 0;
                Button no = new Button { Text = "Cancelar", Location = new Point(120, 82), Size = new Size(96, 32), DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
                d.Controls.Add(box); d.Controls.Add(ok); d.Controls.Add(no); d.AcceptButton = ok; d.CancelButton = no;
                return d.ShowDialog(this) == DialogResult.OK ? box.Text : null;
            }
            finally { d.Dispose(); }
        }
        private bool HasVotes { get { return Pro && cfg.votes != null && cfg.votes.Count > 0; } }
        /// <summary>
        /// Returns the seconds left before the site can be voted on again, or 0 if it was never
        /// voted. The cooldown is at least one hour: a vote at 1,000,000 with 12 hours opens at
        /// 1,043,200, so at 1,040,000 it returns 3200. A null name uses the "" key, like the click
        /// handler.
        /// </summary>
        private long VoteLeft(VoteSite v)
        {
            long at;
            return !prefs.voted.TryGetValue(v.name ?? "", out at) ? 0 : Math.Max(0, at + Math.Max(1, v.hours) * 3600L - UnixNow());
        }
        private int VotesReady()
        {
            int n = 0;
            // Counts sites that have a URL and no wait left; it is 0 whenever HasVotes is false.
            if (HasVotes) foreach (VoteSite v in cfg.votes) if (v != null && !string.IsNullOrEmpty(v.url) && VoteLeft(v) == 0) n++;
            return n;
        }
        private void VoteMenu()
        {
            // The fonts made here for the menu, the title label and the footer label are the three
            // disposed in the Closed handler.
            ContextMenuStrip m = new ContextMenuStrip { ShowImageMargin = false, BackColor = Color.FromArgb(21, 27, 40), ForeColor = Color.White, Font = new Font("Segoe UI", 10f) };
            m.Items.Add(new ToolStripLabel("Votar por el servidor") { ForeColor = accent, Font = new Font("Segoe UI Semibold", 10f) });
            foreach (VoteSite v in cfg.votes)
            {
                if (v == null || string.IsNullOrEmpty(v.url)) continue;
                long left = VoteLeft(v);
                // Only ready sites are clickable; the others show a countdown and are disabled.
                ToolStripItem it = new ToolStripMenuItem(v.name + "   ·   " + (left == 0 ? "Votar ahora" : "otra vez en " + Countdown(left))) { Enabled = left == 0, ForeColor = left == 0 ? Color.FromArgb(110, 231, 160) : Color.FromArgb(150, 160, 176) };
                VoteSite vv = v;
                it.Click += delegate
                {
                    Open(vv.url);
                    // Recording the vote time starts the cooldown. Clearing voteToasted lets
                    // CheckVotes notify again once this cooldown ends.
                    prefs.voted[vv.name ?? ""] = UnixNow();
                    voteToasted.Remove(vv.name ?? "");
                    Store.SavePrefs(dataDir, prefs);
                };
                m.Items.Add(it);
            }
            m.Items.Add(new ToolStripLabel("Cuando vuelvas a poder votar, te aviso.") { ForeColor = Color.FromArgb(140, 150, 166), Font = new Font("Segoe UI", 8.5f) });
            // Al cerrarse se libera con sus fuentes, después del clic (que llega tras el cierre).
            m.Closed += delegate { Ui(() => { Font[] fs = { m.Font, m.Items[0].Font, m.Items[m.Items.Count - 1].Font }; m.Dispose(); foreach (Font f in fs) f.Dispose(); }); };
            // The menu opens just to the right of and slightly above the cursor.
            Point p = PointToClient(Cursor.Position);
            m.Show(this, new Point(p.X + 20, p.Y - 10));
        }
        private void CheckVotes()
        {
            if (!HasVotes) return;
            // Notifies only for sites voted on before that are ready again. The condition only
            // holds if voteToasted.Add reports the name as newly added, so each cooldown gives at
            // most one notice.
            foreach (VoteSite v in cfg.votes)
                if (v != null && !string.IsNullOrEmpty(v.name) && prefs.voted.ContainsKey(v.name) && VoteLeft(v) == 0 && voteToasted.Add(v.name))
                    Notify("Ya puedes votar", "Vuelve a votar en " + v.name + " desde el launcher.");
        }
        private void PaintPatchNotes(Graphics g)
        {
            // Does nothing unless notesShow is set; acknowledging clears it.
            if (notesShow == null) return;
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(170, 3, 5, 9))) g.FillRectangle(dim, 0, 0, W, H);
            // Clearing zones drops the click regions added by panels painted earlier in this pass,
            // which leaves the acknowledge button as the only click target.
            zones.Clear();
            // At most 8 items are shown. The card is 120 plus 30 per item, so 5 items make a
            // 460x270 card centred on the form.
            int count = Math.Min(8, notesShow.items.Count);
            int bw = 460, bh = 120 + count * 30;
            Rectangle card = new Rectangle((W - bw) / 2, (H - bh) / 2, bw, bh);
            using (GraphicsPath cp = Round(card, 14))
            {
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(250, 13, 19, 31))) g.FillPath(fill, cp);
                using (Pen stroke = new Pen(Color.FromArgb(150, sc))) g.DrawPath(stroke, cp);
            }
            g.DrawString("NOVEDADES · VERSIÓN " + notesShow.version, fNum18, Brushes.White, card.X + 18, card.Y + 16);
            int ny = card.Y + 54;
            for (int i = 0; i < count; i++)
            {
                PatchNote it = notesShow.items[i];
                // A missing tag reads "NUEVO", and tags are cut to 9 characters to fit the
                // 70-pixel pill. Only the first item uses the accent colour.
                string tag = string.IsNullOrEmpty(it.tag) ? "NUEVO" : it.tag.ToUpperInvariant();
                RectangleF tr = new RectangleF(card.X + 18, ny + 2, 70, 18);
                using (GraphicsPath tp = RoundF(tr, 5))
                using (SolidBrush tb = new SolidBrush(i == 0 ? accent : Color.FromArgb(36, 48, 74))) g.FillPath(tb, tp);
                using (StringFormat tf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (SolidBrush tt = new SolidBrush(i == 0 ? Color.FromArgb(26, 18, 4) : Color.FromArgb(188, 211, 255))) g.DrawString(tag.Length > 9 ? tag.Substring(0, 9) : tag, fTag, tt, tr, tf);
                // Each note stays on one line and ends with an ellipsis when it is too wide.
                using (StringFormat nf = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                    g.DrawString(it.text, fBtn, Brushes.White, new RectangleF(card.X + 98, ny + 1, bw - 116, 22), nf);
                ny += 30;
            }
            Rectangle ack = new Rectangle(card.Right - 140, card.Bottom - 48, 122, 34);
            bool ah = hover != null && hover.r == ack;
            using (GraphicsPath p = Round(ack, 9)) using (SolidBrush ab = new SolidBrush(ah ? ControlPaint.Light(accent, 0.2f) : accent)) g.FillPath(ab, p);
            using (StringFormat f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (SolidBrush t = new SolidBrush(Color.FromArgb(26, 18, 4))) g.DrawString("Entendido", fBtn, t, ack, f);
            // Saving the shown version as notesSeen, then clearing notesShow, removes the overlay
            // from the next paint.
            zones.Add(new Zone(ack, delegate { prefs.notesSeen = notesShow.version; Store.SavePrefs(dataDir, prefs); notesShow = null; }, null));
        }
        private void Report(int clientVer, int updated, string err, string file, int repaired)
        {
            // Reports only for Pro with a license object and a configured key.
            if (!Pro || lic == null || string.IsNullOrEmpty(cfg.license)) return;
            // The body is built on the calling thread; lv is the launcher's assembly version cut
            // to three parts.
            string body = Util.Json().Serialize(new Dictionary<string, object>
            {
                { "key", cfg.license }, { "host", License.Host(baseUrl) }, { "lv", typeof(LauncherForm).Assembly.GetName().Version.ToString(3) },
                { "cv", clientVer }, { "n", updated }, { "err", err ?? "" }, { "file", file ?? "" }, { "prot", repaired }
            });
            // The POST runs on a background thread and any failure is ignored, so reporting never
            // holds up or interrupts the caller.
            new Thread(() => { try { using (WebClient c = Util.Web()) { c.Headers[HttpRequestHeader.ContentType] = "application/json"; c.UploadString(StatsUrl, body); } } catch { } }) { IsBackground = true }.Start();
        }
        private Bitmap CharCache()
        {
            // Built once and then reused. It returns null without a character image or without
            // Pro, and a built cache is returned even if Pro later turns off.
            if (charCache != null || character == null || !Pro) return charCache;
            // The scale keeps the aspect ratio and uses the tighter of the two bounds, 556.8*S
            // high and 480*S wide. For a 1000-high, 800-wide image, 0.5568 beats 0.6 whatever S
            // is, so height is the limit.
            float ratio = Math.Min(556.8f * S / character.Height, 480f * S / character.Width);
            int th = Math.Max(1, (int)(character.Height * ratio)), tw = Math.Max(1, (int)(character.Width * ratio));
            // The image is resized with bicubic filtering once into a premultiplied-alpha bitmap,
            // so later paints can reuse it without scaling again.
            Bitmap b = new Bitmap(tw, th, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(b)) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(character, 0, 0, tw, th); }
            charCache = b;
            return b;
        }
    }
}
