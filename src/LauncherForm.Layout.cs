/*
 * Paints three regions of the launcher window with GDI+: a left column of icon buttons, a news
 * column with a featured card, and a tabbed side panel on the right. Each paint method draws at
 * fixed coordinates and adds click Zones to the shared zones list. It highlights an element when
 * the shared hover zone's rectangle equals the one being drawn. PaintRail must run before
 * PaintRailTip in the same paint, because it sets railTip and railTipR; FeatImage and TabFont
 * memoize into featCache and tabFonts, and PaintSide may reset sideTab.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelriNor
{
    public partial class LauncherForm : Form
    {
        // ---------------------------------------------------------------
        // RAIL COMPACTO: las URLs sociales y los enlaces extra
        // pasan a una columna de iconos en el borde izquierdo, con catálogo
        // de marca (Icons.cs) y tooltip flotante.
        // ---------------------------------------------------------------
        List<RailItem> RailItems()
        {
            // The list is rebuilt on every paint. The two fixed action buttons (group "a") come
            // first, then links and socials, then the optional vote button; PaintRail draws a
            // separator wherever the group changes.
            List<RailItem> items = new List<RailItem>();
            items.Add(new RailItem { group = "a", icon = "settings", tip = "Opciones del juego", click = Options });
            items.Add(new RailItem { group = "a", icon = "repair", tip = "Reparar el cliente", click = Repair });

            // Dedupe por texto/marca: un enlace con el mismo nombre entra una vez.
            Dictionary<string, RailItem> seen = new Dictionary<string, RailItem>(StringComparer.OrdinalIgnoreCase);
            // Keys carry a "link:" or "social:" prefix so a link and a social with the same name
            // do not collide; these same keys are what cfg.rail stores.
            List<string> order = new List<string>();
            // A null list is treated as empty.
            foreach (Link l in cfg.links ?? new List<Link>())
            {
                // Entries without text or url are skipped.
                if (l == null || string.IsNullOrEmpty(l.text) || string.IsNullOrEmpty(l.url)) continue;
                // The click closure captures this local, so the button opens the url read while
                // the list is built.
                string url = l.url;
                string key = "link:" + l.text;
                // The first link with a given text wins (case-insensitive, through the dictionary
                // comparer); later ones are dropped even if their url differs.
                if (seen.ContainsKey(key)) continue;
                seen[key] = new RailItem { group = "l", icon = LinkIcon(l), tip = l.text, click = () => Open(url) };
                order.Add(key);
            }
            foreach (Social sk in cfg.socials ?? new List<Social>())
            {
                if (sk == null || string.IsNullOrEmpty(sk.url)) continue;
                // A null type becomes empty, and any type without an entry in Icons.Data is
                // skipped, so a social never appears without an icon.
                string type = (sk.type ?? "").ToLowerInvariant();
                if (!Icons.Data.ContainsKey(type)) continue;
                string url = sk.url;
                string key = "social:" + type;
                if (seen.ContainsKey(key)) continue;
                // Setting social instead of icon makes PaintRail draw the tinted brand bitmap; the
                // tooltip uses the SocialNames display name when there is one, else the raw type.
                seen[key] = new RailItem { group = "s", social = type, tip = SocialNames.ContainsKey(type) ? SocialNames[type] : type, click = () => Open(url) };
                order.Add(key);
            }
            // rail = orden y membresía guardadas; los que no figuran en él
            // quedan al final.
            if (cfg.rail != null && cfg.rail.Count > 0)
            {
                // Example: cfg.rail ["social:discord","link:Wiki","gone"] with order
                // ["link:Wiki","link:Foro","social:discord"] gives
                // ["social:discord","link:Wiki","link:Foro"]. The unknown key and any repeats are
                // ignored, and unlisted items are appended.
                List<string> stored = new List<string>();
                foreach (string key in cfg.rail)
                    if (seen.ContainsKey(key) && !stored.Contains(key)) stored.Add(key);
                foreach (string key in order)
                    if (!stored.Contains(key)) stored.Add(key);
                order = stored;
            }
            // Only links and socials are reordered; the action buttons stay first and the vote
            // button last.
            foreach (string key in order) items.Add(seen[key]);

            // A VotesReady count above zero is drawn as a bubble on the button.
            if (HasVotes)
                items.Add(new RailItem { group = "v", icon = "rank", tip = "Votar por el servidor", badge = VotesReady(), click = VoteMenu });
            return items;
        }

        /// <summary>
        /// Stacks 40 px buttons at x=14, every 48 px from y=104, and stops before y=558.
        /// </summary>
        void PaintRail(Graphics g)
        {
            // Once a button does not fit, the loop breaks, so it and every later item are left
            // out.
            int y0 = 104, y1 = 558;
            // Cleared on each paint so the tooltip vanishes when no rail button is hovered.
            railTip = null;
            string last = null;
            foreach (RailItem it in RailItems())
            {
                // A 9 px separator goes between groups. It is checked together with the next
                // button, so a separator is never drawn with nothing below it: at y0=520,
                // 520+9+40=569 > 558 stops the loop.
                if (last != null && it.group != last)
                {
                    if (y0 + 9 + 40 > y1) break;
                    using (SolidBrush sep = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
                        g.FillRectangle(sep, 23, y0 + 3, 22, 1);
                    y0 += 9;
                }
                // Without separators, nine buttons fit: the ninth starts at 104+8*48=488 and ends
                // at 528; a tenth at 536 would end at 576 > 558.
                if (y0 + 40 > y1) break;
                last = it.group;
                Rectangle r = new Rectangle(14, y0, 40, 40);
                // Hover is matched against the undisplaced r; only the drawn shape d moves 2 px
                // right, so the match does not change while hovered.
                bool on = hover != null && hover.r == r;
                Rectangle d = on ? new Rectangle(r.X + 2, r.Y, r.Width, r.Height) : r;
                using (GraphicsPath p = Round(d, 12))
                {
                    using (SolidBrush back = new SolidBrush(on ? Color.FromArgb(235, 18, 25, 38) : Color.FromArgb(165, 10, 14, 22)))
                        g.FillPath(back, p);
                    using (Pen pen = new Pen(on ? Color.FromArgb(150, sc) : Color.FromArgb(34, 255, 255, 255)))
                        g.DrawPath(pen, p);
                }
                if (it.social != null)
                {
                    Bitmap icon = Tinted(it.social);
                    if (icon != null) g.DrawImage(icon, new Rectangle(d.X + 10, d.Y + 10, 20, 20));
                }
                else
                {
                    // The glyph is white when hovered, gold for the vote group, and TextSoft
                    // otherwise.
                    Glyph(g, it.icon, d, on ? Color.White : it.group == "v" ? Color.FromArgb(255, 209, 102) : TextSoft, fIcon);
                }
                if (it.badge > 0)
                {
                    // The 18 px badge circle straddles the button's top-right corner.
                    RectangleF b = new RectangleF(d.Right - 13, d.Y - 5, 18, 18);
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(255, 122, 61)))
                        g.FillEllipse(fill, b);
                    using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    using (SolidBrush txt = new SolidBrush(Color.FromArgb(31, 13, 3)))
                        g.DrawString(it.badge.ToString(), fTag, txt, new RectangleF(b.X, b.Y + 0.5f, b.Width, b.Height), sf);
                }
                // The zone uses r, the same rectangle the hover test compares.
                zones.Add(new Zone(r, it.click, it.tip));
                // railTipR takes the displaced rectangle so the tooltip follows the drawn button.
                if (on) { railTip = it.tip; railTipR = d; }
                y0 += 48;
            }
        }

        // Tooltip flotante del raíl (el pintado del raíl fija el texto y la zona).
        void PaintRailTip(Graphics g)
        {
            // Draws only if PaintRail found a hovered button during this paint.
            if (railTip == null) return;
            SizeF m = g.MeasureString(railTip, fBtn);
            // The box sits 10 px right of the button and is 30 px tall, centred on the button's
            // midline; its width is the text width plus 20 px padding.
            RectangleF t = new RectangleF(railTipR.Right + 10, railTipR.Y + railTipR.Height / 2f - 15, m.Width + 20, 30);
            using (GraphicsPath p = RoundF(t, 8))
            {
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(248, 5, 8, 14)))
                    g.FillPath(fill, p);
                using (Pen pen = new Pen(Color.FromArgb(150, sc)))
                    g.DrawPath(pen, p);
            }
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(railTip, fBtn, Brushes.White, t, sf);
        }

        // ---------------------------------------------------------------
        // TARJETA DESTACADA de noticias: la noticia más reciente es
        // protagonista con una imagen de fondo como zona clicable y el resto
        // queda en titulares compactos.
        // ---------------------------------------------------------------
        void PaintNews(Graphics g)
        {
            // Fixed card geometry: 404 px wide, with a 132 px featured card under the header.
            const int x = 72, y0 = 104, w = 404, h = 132;
            int y = y0;
            Header(g, "NOTICIAS", x, y, w);
            y += 30;

            // With no news, only a message is drawn and no zones are added.
            if (news.Count == 0)
            {
                Shadow(g, "No hay noticias por ahora.", fTxt, TextDim, new RectangleF(x, y, w, 24), null);
                return;
            }

            News head = news[0];
            Rectangle cr = new Rectangle(x, y, w, h);
            // Hover only counts when the headline has a url, just as its zone is only added in
            // that case.
            bool on = hover != null && hover.r == cr && !string.IsNullOrEmpty(head.url);
            using (GraphicsPath clip = Round(cr, 14))
            {
                // The clip is saved and restored so that only the image and gradient are cut to
                // the rounded card, not the border or text. The Region returned by Clip is
                // disposed after the restore.
                Region prev = g.Clip;
                g.SetClip(clip, CombineMode.Intersect);
                // FeatImage returns its cached bitmap, so the size passed here only matters the
                // first time.
                Bitmap feat = FeatImage(cr.Size);
                if (feat != null)
                    g.DrawImage(feat, cr);
                else
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(20, 27, 40))) g.FillRectangle(fill, cr);
                // Degradado hacia negro para que titular y fecha tengan contraste.
                using (LinearGradientBrush shade = new LinearGradientBrush(new Rectangle(cr.X, cr.Y - 1, cr.Width, cr.Height + 2),
                    Color.FromArgb(40, 6, 8, 13), Color.FromArgb(245, 6, 8, 13), 90f))
                {
                    // These stops replace the brush's two end colours: almost clear at the top,
                    // alpha 60 at 30%, almost opaque at the bottom where title and date sit. The
                    // brush rectangle is 1 px larger at each end than the card, and the 90° angle
                    // runs top to bottom.
                    shade.InterpolationColors = new ColorBlend
                    {
                        Colors = new[] { Color.FromArgb(25, 6, 8, 13), Color.FromArgb(60, 6, 8, 13), Color.FromArgb(242, 6, 8, 13) },
                        Positions = new[] { 0f, 0.3f, 1f }
                    };
                    g.FillRectangle(shade, cr);
                }
                g.Clip = prev;
                prev.Dispose();
                using (Pen pen = new Pen(Color.FromArgb(on ? 110 : 34, 255, 255, 255)))
                    g.DrawPath(pen, clip);
            }
            // The title stays on one line, trimmed with an ellipsis, 50 px above the card's bottom
            // edge.
            using (StringFormat nowrap = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                Shadow(g, head.title, fFeat, Color.White, new RectangleF(x + 14, cr.Bottom - 50, w - 28, 24), nowrap);
            float tx = x + 14;
            // The badge width is the measured "NUEVO" plus 10 px; the date starts 8 px to its
            // right.
            RectangleF badge = new RectangleF(tx, cr.Bottom - 23, g.MeasureString("NUEVO", fTag).Width + 10, 16);
            using (GraphicsPath bp = RoundF(badge, 5))
                using (SolidBrush fill = new SolidBrush(accent)) g.FillPath(fill, bp);
            using (StringFormat cf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (SolidBrush ink = new SolidBrush(Color.FromArgb(26, 18, 4)))
                    g.DrawString("NUEVO", fTag, ink, new RectangleF(badge.X, badge.Y + 0.5f, badge.Width, badge.Height), cf);
            using (SolidBrush date = new SolidBrush(TextSoft))
                g.DrawString(head.date, fSmall, date, badge.Right + 8, cr.Bottom - 25);
            // Without a url, the card draws but cannot be clicked.
            if (!string.IsNullOrEmpty(head.url))
            {
                string u = head.url;
                zones.Add(new Zone(cr, () => Open(u), null));
            }

            // Resto de la lista: titulares compactos, como antes.
            y = cr.Bottom + 8;
            // At most three compact rows follow the headline (indices 1 to 3), 40 px apart.
            for (int i = 1; i < Math.Min(news.Count, 4); i++)
            {
                News n = news[i];
                Rectangle r = new Rectangle(x, y, w, 34);
                bool row = hover != null && hover.r == r && !string.IsNullOrEmpty(n.url);
                // Glass fill and border alpha rise on hover.
                Glass(g, r, 10, row ? 215 : 160, row ? 70 : 30);
                using (SolidBrush tick = new SolidBrush(Color.FromArgb(190, sc)))
                    g.FillRectangle(tick, x + 12, y + 9, 3, 16);
                // The date width is measured first so the title cell shrinks to leave room for it.
                // A null date is treated as empty.
                float dw = g.MeasureString(n.date ?? "", fSmall).Width;
                using (StringFormat cell = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                    g.DrawString(n.title, fBtn, Brushes.White, new RectangleF(x + 24, y + 8, w - 40 - dw, 20), cell);
                using (SolidBrush date = new SolidBrush(TextDim))
                    g.DrawString(n.date ?? "", fSmall, date, r.Right - dw - 10, y + 9);
                if (!string.IsNullOrEmpty(n.url))
                {
                    string u = n.url;
                    zones.Add(new Zone(r, () => Open(u), null));
                }
                y += 40;
            }
        }

        // La imagen de la tarjeta, ya escalada (cover); a resolución física,
        // cacheada. Si la noticia lleva imagen propia, manda sobre el fondo.
        Bitmap FeatImage(Size logical)
        {
            // Once cached, the bitmap is returned whatever size is asked for.
            if (featCache != null) return featCache;
            // A news image takes priority over the background.
            Image src = newsImg ?? bg;
            if (src == null) return null;
            // Logical size times S gives the bitmap's physical pixel size.
            int fw = (int)(logical.Width * S), fh = (int)(logical.Height * S);
            Bitmap bmp = new Bitmap(fw, fh);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Taking the larger ratio makes the image cover both dimensions. Example: card
                // 404×132 at S=1, source 1920×1080: ratios 0.210 and 0.122, so f=0.210; with the
                // background it becomes 0.337, giving about 647×364.
                float f = Math.Max((float)fw / src.Width, (float)fh / src.Height);
                if (newsImg == null) f *= 1.6f;    // sin retrato propio, el fondo hace de imagen: cover cerrado
                float iw = src.Width * f, ih = src.Height * f;
                // The image is centred horizontally. Vertically the offset is (fh-ih)×0.4 for the
                // background and ×0.5 for a news image. In the example, (132-364)×0.4 ≈ -93, so
                // the visible band sits slightly above centre.
                g.DrawImage(src, (fw - iw) / 2f, (fh - ih) * (newsImg == null ? 0.4f : 0.5f), iw, ih);
            }
            featCache = bmp;
            return bmp;
        }

        // ---------------------------------------------------------------
        // PANEL LATERAL FIJO, 300 px: pestañas superiores y una única caja
        // ocupan la columna entera. Si no hay dato suficiente (ninguna pestaña
        // justificada), no se pinta nada y el lienzo queda intacto.
        // ---------------------------------------------------------------
        // Pestañas que de verdad hay por qué mostrar: mejor ninguna pestaña
        // que enseñar una muestra simulada.
        bool HasEvents { get { return !string.IsNullOrEmpty(cfg.eventsUrl); } }
        /// <summary>
        /// The accounts tab needs Pro and an autoLogin configuration.
        /// </summary>
        bool HasAcc { get { return Pro && cfg.autoLogin != null; } }

        void PaintSide(Graphics g)
        {
            // Each tab is [id, label], listed in display order.
            List<string[]> tabs = new List<string[]>();
            if (HasEvents) tabs.Add(new string[] { "ev", "EVENTOS" });
            if (HasServerPanel) tabs.Add(new string[] { "srv", "SERVIDOR" });
            if (HasFollow) tabs.Add(new string[] { "pj", "PERSONAJE" });
            if (HasAcc) tabs.Add(new string[] { "acc", "CUENTAS" });
            if (tabs.Count == 0) return;                          // sin dato, sin panel
            const int x = 640, w = 300;
            int y = 66;
            // If the stored tab is not available, the first available tab becomes active.
            if (!tabs.Exists(delegate (string[] t) { return t[0] == sideTab; })) sideTab = tabs[0][0];

            if (tabs.Count > 1)
            {
                Rectangle tr = new Rectangle(x, y, w, 36);
                using (GraphicsPath p = Round(tr, 11))
                {
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(215, 9, 12, 19))) g.FillPath(fill, p);
                    using (Pen pen = new Pen(Color.FromArgb(30, 255, 255, 255))) g.DrawPath(pen, p);
                }
                // Cell width uses integer division, and the last tab takes the remainder. With 4
                // tabs, tw=294/4=73 and the last is 294-219=75 wide.
                int pad = 3, n = tabs.Count, tw = (w - pad * 2) / n;
                // 7 px of each cell is kept as padding for the label.
                Font tabf = TabFont(g, tabs, tw - 7);
                for (int i = 0; i < n; i++)
                {
                    string id = tabs[i][0];
                    Rectangle r = new Rectangle(x + pad + i * tw, y + pad, i == n - 1 ? w - pad * 2 - i * tw : tw, 36 - pad * 2);
                    // No divider is drawn after the last tab, on the active tab, or just before
                    // the active one.
                    bool divider = i + 1 < n && tabs[i + 1][0] == sideTab;
                    // Only the accounts tab shows a badge, with the running-instance count.
                    // Clicking the server tab fetches when there is no data or when it is within
                    // 90 s of nextSrv; the character tab fetches on every click.
                    Tab(g, r, tabs[i][1], tabf, sideTab == id, i + 1 < n && sideTab != id && !divider, id == "acc" ? instances.Count : 0,
                        () => { sideTab = id; if (id == "srv" && (srv == null || DateTime.Now >= nextSrv.AddSeconds(-90)))
                            FetchServer(); if (id == "pj") FetchChars(); });
                }
                y += 44;
            }
            else
            {
                // With a single tab, a header replaces the tab strip; the accounts header adds the
                // running count.
                Header(g, sideTab == "acc"
                    ? (instances.Count > 0 ? "MIS CUENTAS · " + instances.Count + " EN JUEGO" : "MIS CUENTAS")
                    : tabs[0][1], x, y + 4, w);
                y += 34;
            }
            // Any other id falls through to the accounts panel.
            if (sideTab == "ev") PaintEvents(g, x, y, w);
            else if (sideTab == "srv") PaintServer(g, x, y, w);
            else if (sideTab == "pj") PaintFollow(g, x, y, w);
            else PaintAccounts(g, x, y, w);
        }

        // Fuente de pestaña capada a la celda y reducida hasta que todas
        // quepan, para que las etiquetas nunca se pisen.
        Font TabFont(Graphics g, List<string[]> tabs, int room)
        {
            // The key packs tab count and room together, e.g. 3 tabs with room 91 gives 3091.
            int key = tabs.Count * 1000 + room;
            Font f;
            if (tabFonts.TryGetValue(key, out f)) return f;
            float size = 12.5f;
            // The size starts at 12.5 and drops 0.5 at a time until every label fits the room. It
            // stops at 9.5 even if labels still overflow. Rejected fonts are disposed; the kept
            // one stays in the cache.
            for (; ; )
            {
                f = Px("Bahnschrift SemiBold", size, FontStyle.Regular);
                bool fits = true;
                foreach (string[] t in tabs)
                    if (g.MeasureString(t[1], f, PointF.Empty, StringFormat.GenericTypographic).Width > room)
                    { fits = false; break; }
                if (fits || size <= 9.5f) break;
                f.Dispose();
                size -= 0.5f;
            }
            tabFonts[key] = f;
            return f;
        }

        // Pestaña: el ítem activo lleva marco dorado y una línea inferior;
        // la etiqueta baja 1 px dentro del suyo.
        void Tab(Graphics g, Rectangle r, string text, Font f, bool on, bool sep, int badge, Action click)
        {
            // Hover uses the same rectangle as the zone added at the end.
            bool hv = hover != null && hover.r == r;
            if (on || hv)
            {
                using (GraphicsPath p = Round(r, 8))
                {
                    using (SolidBrush fill = new SolidBrush(on ? Color.FromArgb(245, 30, 39, 58) : Color.FromArgb(120, 30, 39, 58)))
                        g.FillPath(fill, p);
                    if (on) using (Pen pen = new Pen(Color.FromArgb(150, sc))) g.DrawPath(pen, p);
                }
            }
            // The active tab gets a 20 px accent line, centred, 3 px above its bottom edge.
            if (on)
                using (SolidBrush line = new SolidBrush(sc))
                    g.FillRectangle(line, r.X + r.Width / 2 - 10, r.Bottom - 3, 20, 2);
            if (sep)
                using (Pen pen = new Pen(Color.FromArgb(34, 255, 255, 255)))
                    g.DrawLine(pen, r.Right, r.Y + 7, r.Right, r.Bottom - 7);
            // GenericTypographic matches the measurement in TabFont, so the fit test holds when
            // drawn. The label rectangle starts 1 px lower.
            using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic)
            { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
            using (SolidBrush txt = new SolidBrush(on ? Color.White : hv ? Color.FromArgb(240, 244, 250) : Color.FromArgb(178, 188, 204)))
                g.DrawString(text, f, txt, new RectangleF(r.X, r.Y + 1, r.Width, r.Height - 1), sf);
            if (badge > 0)
            {
                // A 12 px circle sits inside the tab's top-right corner.
                RectangleF b = new RectangleF(r.Right - 15, r.Y + 2, 12, 12);
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(255, 160, 60))) g.FillEllipse(fill, b);
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (SolidBrush txt = new SolidBrush(Color.FromArgb(31, 13, 3)))
                    g.DrawString(badge.ToString(), fTag, txt, new RectangleF(b.X, b.Y + 0.5f, b.Width, b.Height), sf);
            }
            // The whole tab cell is the click target.
            zones.Add(new Zone(r, click, null));
        }

        // ---- EVENTOS ----
        void PaintEvents(Graphics g, int x, int y, int w)
        {
            // At most six events are shown.
            List<EvView> list = EventsNow();
            int rows = Math.Min(list.Count, 6);
            // Each row is 38 px, plus 8 px of padding and 30 px for the caption. Six rows give
            // 8+228+30=266; an empty box is 60.
            int hgt = rows == 0 ? 60 : 8 + rows * 38 + 30;
            Rectangle box = new Rectangle(x, y, w, hgt);
            Glass(g, box, 14, 175, 30);
            if (rows == 0)
            {
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (SolidBrush txt = new SolidBrush(TextSoft))
                    g.DrawString(eventsErr ?? "Cargando horarios…", fSmall, txt, box, sf);
                return;
            }
            int ry = y + 6;
            for (int i = 0; i < rows; i++)
            {
                EvView e = list[i];
                if (i > 0)
                    using (SolidBrush sep = new SolidBrush(Color.FromArgb(16, 255, 255, 255))) g.FillRectangle(sep, x + 12, ry, w - 24, 1);
                using (StringFormat sf = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                    g.DrawString(e.name, fBtn, Brushes.White, new RectangleF(x + 12, ry + 3, w - 130, 20), sf);
                using (SolidBrush sub = new SolidBrush(TextDim)) g.DrawString(e.sub, fFoot, sub, x + 12, ry + 20);
                // Green when st is positive, accent when under 900 s remain, soft text otherwise.
                Color cd = e.st > 0 ? Color.FromArgb(61, 220, 151) : e.left < 900 ? accent : TextSoft;
                // st 1 and 2 get labels; any other value shows the countdown.
                string big = e.st == 1 ? "ABIERTO" : e.st == 2 ? "EN CURSO" : Countdown(e.left);
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
                using (SolidBrush txt = new SolidBrush(cd))
                    g.DrawString(big, e.st > 0 ? fTab : fMono, txt, new RectangleF(x + w - 120, ry, 108, 38), sf);
                if (Pro)
                {
                    // Campana para el aviso 5 min antes.
                    float nw = Math.Min(w - 150, g.MeasureString(e.name, fBtn).Width);
                    Rectangle b = new Rectangle((int)(x + 12 + nw + 2), ry + 4, 20, 18);
                    bool on = prefs.bells.Contains(e.id);
                    bool bhv = hover != null && hover.r == b;
                    Glyph(g, "bell", b, on ? accent : bhv ? Color.White : Color.FromArgb(120, 130, 148), fIconSm);
                    // Locals keep this row's id and name for the click closure.
                    string id = e.id, name = e.name;
                    zones.Add(new Zone(b, () =>
                    {
                        // Toggles the bell. Only adding shows a toast; prefs are saved on every
                        // click.
                        if (prefs.bells.Contains(id)) prefs.bells.Remove(id);
                        else { prefs.bells.Add(id); Toast("Te avisaré 5 minutos antes de " + name); }
                        Store.SavePrefs(dataDir, prefs);
                    }, null));
                }
                ry += 38;
            }
            using (SolidBrush cap = new SolidBrush(TextDim))
                g.DrawString(Pro ? "Horarios de la web · campana: aviso 5 min antes" : "Horarios de la web del servidor", fFoot, cap, x + 12, y + hgt - 24);
        }

        /// <summary>
        /// Negative input is clamped to 0 and fractions are truncated. 90061 gives "1d 01h", 3725
        /// gives "1:02:05", and 65 gives "01:05".
        /// </summary>
        static string Countdown(double s)
        {
            long t = Math.Max(0, (long)s);
            long d = t / 86400, h = (t % 86400) / 3600, m = (t % 3600) / 60, se = t % 60;
            if (d > 0) return d + "d " + h.ToString("00") + "h";
            if (h > 0) return h + ":" + m.ToString("00") + ":" + se.ToString("00");
            return m.ToString("00") + ":" + se.ToString("00");
        }
    }
}
