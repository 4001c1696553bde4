/*
 * Custom painting for the launcher window: a banner for a missing requirement, the animated play
 * button, font setup, an eased status colour, link glyphs and tinted social icons. The paint
 * methods draw with the form's shared state (state, progress, speed, Maint, hover, accent colours)
 * and add clickable Zone entries to zones as they draw, so a hit area exists only for what was
 * actually painted. PaintPlay takes a time value t in seconds that drives its breathing, sweeping
 * and dashed animations. InitDesign fills font fields such as fMono that the painting reads.
 * SocialIcon and Tinted keep results in caches, so each icon is decoded and recoloured once per
 * type.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;

namespace BelriNor
{
/// <summary>Dibujo del lanzador.</summary>
public partial class LauncherForm : Form
{
    ////////////////////////////////// comunes //////////////////////////////////

    private void PaintRequirements(Graphics g)
    {
        // Nothing is drawn when no requirement is missing and no install is running; otherwise the
        // banner shows either the running install or the first missing item.
        if (missing.Count == 0 && reqBusy == null) return;
        string txt = reqBusy != null
            ? "Instalando " + reqBusy + "…  (acepta el permiso de Windows)"
            : "Falta " + missing[0].name + "  ·  Pulsa aquí para instalarlo";
        SizeF ts = g.MeasureString(txt, fBtn);
        // The pill starts at a fixed point and is sized from the measured text plus 30 px of
        // padding, so its width follows the message length.
        Rectangle b = new Rectangle(72, 410, (int)ts.Width + 30, 32);
        // Hover is found by comparing against the rectangle of the zone under the mouse, so it
        // matches only if the same rectangle was registered on an earlier paint.
        bool h = hover != null && hover.r == b;
        using (GraphicsPath gp = Round(b, 17))
        using (SolidBrush br = new SolidBrush(Color.FromArgb(h ? 240 : 210, 120, 80, 10)))
            g.FillPath(br, gp);
        using (StringFormat f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            g.DrawString(txt, fBtn, Brushes.White, b, f);
        // The requirement is copied into a local first so the click handler keeps that item even
        // if missing changes later; no zone is added while an install is in progress, so the
        // banner cannot be clicked twice.
        if (reqBusy == null) { Requirement r = missing[0]; zones.Add(new Zone(b, delegate { InstallRequirement(r); })); }
    }

    // Icono de red social desde Icons.Data (PNG en base64), en caché;
    // si el tipo no existe, null.
    private Image SocialIcon(string type)
    {
        Image im;
        // Cache hit returns the same Image instance each time; callers must not dispose it.
        if (iconCache.TryGetValue(type, out im)) return im;
        string[] d;
        if (!Icons.Data.TryGetValue(type, out d)) return null;
        // The second entry of the Icons.Data array holds the base64 PNG; the first is read by
        // Tinted as a colour.
        im = Image.FromStream(new MemoryStream(Convert.FromBase64String(d[1])));
        iconCache[type] = im;
        return im;
    }

    ///////////////////////////// dibujo del botón ////////////////////////////

    private static GraphicsPath Chamfer(RectangleF r, float c)
    {
        // The cut size is clamped to half the shorter side so opposite cuts never cross: for
        // 230×84 and c = 50 it becomes 42.
        c = Math.Min(c, Math.Min(r.Width, r.Height) / 2f);
        GraphicsPath gp = new GraphicsPath();
        gp.AddPolygon(new PointF[] {
            new PointF(r.X + c, r.Y), new PointF(r.Right - c, r.Y),
            new PointF(r.Right, r.Y + c), new PointF(r.Right, r.Bottom - c),
            new PointF(r.Right - c, r.Bottom), new PointF(r.X + c, r.Bottom),
            new PointF(r.X, r.Bottom - c), new PointF(r.X, r.Y + c) });
        return gp;
    }

    /// <summary>
    /// Draws an optional soft round halo of radius 1.6·s behind a rhombus with half-diagonal s and
    /// a thin white outline; glowA of 0 skips the halo.
    /// </summary>
    private static void Diamond(Graphics g, float cx, float cy, float s, Color fill, Color glow, int glowA)
    {
        if (glowA > 0)
            using (SolidBrush b = new SolidBrush(Color.FromArgb(glowA, glow)))
                g.FillEllipse(b, cx - s * 1.6f, cy - s * 1.6f, s * 3.2f, s * 3.2f);
        using (GraphicsPath gp = new GraphicsPath())
        {
            gp.AddPolygon(new PointF[] { new PointF(cx, cy - s), new PointF(cx + s, cy), new PointF(cx, cy + s), new PointF(cx - s, cy) });
            using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, gp);
            using (Pen pn = new Pen(Color.FromArgb(150, 255, 255, 255), 0.8f)) g.DrawPath(pn, gp);
        }
    }

    private static void Spaced(Graphics g, string text, Font f, Brush b, RectangleF box, float spacing)
    {
        // Each character is measured alone with GenericTypographic so the widths carry no extra
        // padding and can be summed exactly.
        float[] ws = new float[text.Length];
        float total = 0;
        using (StringFormat tf = StringFormat.GenericTypographic)
            for (int i = 0; i < text.Length; i++)
            { ws[i] = g.MeasureString(text[i].ToString(), f, 1000, tf).Width; total += ws[i]; }
        // Spacing is added only between characters: "JUGAR" has 4 gaps, so spacing 5 adds 20 px
        // before the run is centred in box.
        total += spacing * (text.Length - 1);
        float h = f.GetHeight(g);
        float x = box.X + (box.Width - total) / 2f;
        float y = box.Y + (box.Height - h) / 2f;
        using (StringFormat tf = StringFormat.GenericTypographic)
            for (int i = 0; i < text.Length; i++)
            { g.DrawString(text[i].ToString(), f, b, x, y, tf); x += ws[i] + spacing; }
    }

    private void PaintPlay(Graphics g, float t)
    {
        // The button has a fixed position; bRect is kept as an integer Rectangle because it is the
        // value compared with hover and stored in the zone.
        Rectangle bRect = new Rectangle(698, 456, 230, 84);
        RectangleF b = new RectangleF(bRect.X, bRect.Y, bRect.Width, bRect.Height);
        // The button counts as active only when launching is possible and there is no maintenance;
        // every glow, animation and the Play zone depend on this flag.
        bool online = CanLaunch() && !Maint;
        bool hot = online && hover != null && hover.r == bRect;
        // breath swings between 0 and 1 with a period of about 2.6 s (2π / 2.4).
        float breath = 0.5f + 0.5f * (float)Math.Sin(t * 2.4);
        Color baseC = online ? accent : (Maint ? Color.FromArgb(120, 64, 36) : Color.FromArgb(92, 102, 120));
        Color hi = ControlPaint.Light(baseC, hot ? 0.55f : 0.38f);
        Color lo = ControlPaint.Dark(baseC, online ? 0.25f : 0.45f);

        if (online)
            for (int ring = 6; ring >= 1; ring--)
            {
                RectangleF rr = RectangleF.Inflate(b, ring * 3.2f, ring * 3.2f);
                // Outer rings fade out: when not hot, ring 6 gets at most 20·(1−6/7) ≈ 2 alpha and
                // ring 1 about 17, both scaled down by the breath factor.
                int a = (int)((hot ? 30 : 20) * (1f - ring / 7f) * (0.5f + 0.5f * breath));
                using (GraphicsPath gp = Chamfer(rr, 18 + ring * 3))
                using (SolidBrush br = new SolidBrush(Color.FromArgb(a, accent)))
                    g.FillPath(br, gp);
            }

        // A dark chamfered panel 5 px larger than the button forms its frame; the dashed trace
        // later follows this same outline.
        RectangleF panel = RectangleF.Inflate(b, 5, 5);
        using (GraphicsPath gp = Chamfer(panel, 20))
        {
            using (LinearGradientBrush br = new LinearGradientBrush(panel, Color.FromArgb(240, 14, 18, 27), Color.FromArgb(240, 6, 8, 12), 90f))
                g.FillPath(br, gp);
            using (Pen pn = new Pen(Color.FromArgb(online ? 200 : 90, hi), 1.2f)) g.DrawPath(pn, gp);
        }

        using (GraphicsPath gp = Chamfer(b, 16))
        {
            using (LinearGradientBrush br = new LinearGradientBrush(b, hi, lo, 90f))
            {
                ColorBlend cb = new ColorBlend();
                // Five colour stops with a brief lighter band at the middle give a bevelled look
                // from hi at the top to a darker lo at the bottom.
                cb.Colors = new Color[] { hi, baseC, ControlPaint.Light(baseC, 0.15f), lo, ControlPaint.Dark(lo, 0.2f) };
                cb.Positions = new float[] { 0f, 0.42f, 0.5f, 0.82f, 1f };
                br.InterpolationColors = cb;
                g.FillPath(br, gp);
            }

            // g.Clip returns a copy of the current region, which is restored and disposed after
            // the clipped effects so later drawing is not confined to the button.
            Region clip = g.Clip;
            g.SetClip(gp, CombineMode.Intersect);

            // Relleno de actualización
            if (state == St.Downloading && progress > 0 && !Maint)
            {
                // Progress is capped at 1 and the fill is at least 1 px wide; with progress 0.5 it
                // covers 115 of the 230 px.
                float w = b.Width * (float)Math.Min(1, progress);
                RectangleF fillR = new RectangleF(b.X, b.Y, Math.Max(1, w), b.Height);
                using (LinearGradientBrush br = new LinearGradientBrush(
                           new RectangleF(fillR.X - 1, fillR.Y, fillR.Width + 2, fillR.Height),
                           ControlPaint.Light(accent2, 0.45f), accent2, 0f))
                    g.FillRectangle(br, fillR);
                using (SolidBrush br = new SolidBrush(Color.FromArgb(55, 255, 255, 255)))
                    g.FillRectangle(br, fillR.X, fillR.Y, fillR.Width, fillR.Height * 0.42f);
                // A slanted light streak moves across the fill at 120 px/s and wraps over the fill
                // width plus 60 px, so it enters and leaves past the edges.
                float sx = fillR.X + (t * 120) % (fillR.Width + 60) - 30;
                using (SolidBrush br = new SolidBrush(Color.FromArgb(50, 255, 255, 255)))
                    g.FillPolygon(br, new PointF[] { new PointF(sx, fillR.Bottom), new PointF(sx + 14, fillR.Bottom),
                                                     new PointF(sx + 44, fillR.Y), new PointF(sx + 30, fillR.Y) });
                // A bright 1.5 px line marks the leading edge of the fill.
                using (SolidBrush br = new SolidBrush(Color.FromArgb(230, 255, 255, 255)))
                    g.FillRectangle(br, fillR.Right - 1.5f, fillR.Y, 1.5f, fillR.Height);
            }

            // Filo diagonal estático
            using (GraphicsPath dia = new GraphicsPath())
            {
                // The rhombus is larger than the button, so the clip shows only its diagonal edges
                // crossing the face.
                float ccx = b.X + b.Width / 2, ccy = b.Y + b.Height / 2;
                dia.AddPolygon(new PointF[] { new PointF(ccx, ccy - 58),
                                              new PointF(ccx + 120, ccy),
                                              new PointF(ccx, ccy + 58),
                                              new PointF(ccx - 120, ccy) });
                using (Pen pn = new Pen(Color.FromArgb(online ? 45 : 25, 255, 255, 255), 1f))
                    g.DrawPath(pn, dia);
            }

            // Barrido de brillo (cada 3.5 s); parado cuando no hay juego
            float cyc = (t % 3.5f) / 0.9f;
            // cyc is below 1 only during the first 0.9 s of each 3.5 s cycle; the highlight then
            // travels from 80 px left of the button to 80 px past its right edge.
            if (online && cyc < 1)
            {
                float sx = b.X - 80 + cyc * (b.Width + 160);
                using (LinearGradientBrush br = new LinearGradientBrush(
                           new RectangleF(sx - 40, b.Y, 81, b.Height), Color.Transparent, Color.Transparent, 20f))
                {
                    ColorBlend cs = new ColorBlend();
                    cs.Colors = new Color[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(120, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) };
                    cs.Positions = new float[] { 0f, 0.5f, 1f };
                    br.InterpolationColors = cs;
                    g.FillRectangle(br, sx - 40, b.Y, 80, b.Height);
                }
            }

            // The saved clip is restored before the inner frame and outer stroke, which must draw
            // on the button border itself.
            g.Clip = clip;
            clip.Dispose();
            // Marco interior fino
            using (GraphicsPath inner = Chamfer(RectangleF.Inflate(b, -4, -4), 13))
            using (Pen pn = new Pen(Color.FromArgb(online ? 90 : 40, 255, 255, 255), 1f))
                g.DrawPath(pn, inner);
            using (Pen pn = new Pen(Color.FromArgb(160, ControlPaint.Dark(lo, 0.3f)), 1.4f))
                g.DrawPath(pn, gp);
        }

        // Contorno de circuito
        if (online)
        {
            using (GraphicsPath trace = Chamfer(RectangleF.Inflate(b, 5, 5), 20))
            {
                // Two dashed pens run along the same outline at different speeds; the negative
                // offset growing with t moves the dashes along the path.
                using (Pen g1 = new Pen(Color.FromArgb(70, ControlPaint.Light(accent, 0.6f)), 4))
                {
                    g1.DashPattern = new float[] { 10, 140 };
                    g1.DashOffset = -t * 30;
                    g.DrawPath(g1, trace);
                }
                using (Pen g1 = new Pen(Color.FromArgb(240, 255, 250, 225), 1.6f))
                {
                    g1.DashPattern = new float[] { 16, 85 };
                    g1.DashOffset = -t * 18;
                    g.DrawPath(g1, trace);
                }
            }
        }

        // Rombos de esquina
        float midY = b.Y + b.Height / 2;
        Color dc = online ? ControlPaint.Light(accent, 0.2f) : Color.FromArgb(80, 90, 108);
        // The corner rhombuses sit 5 px outside each side, centred vertically, and pulse their
        // halo between 40 and 90 alpha only while active.
        Diamond(g, b.X - 5, midY, 7, dc, accent, online ? (int)(40 + 50 * breath) : 0);
        Diamond(g, b.Right + 5, midY, 7, dc, accent, online ? (int)(40 + 50 * breath) : 0);

        if (online)
        {
            // The white copy drawn 1.5 px lower acts as a highlight under the dark label on top.
            using (SolidBrush br = new SolidBrush(Color.FromArgb(90, 255, 255, 255)))
                Spaced(g, "JUGAR", fPlay, br, new RectangleF(b.X, b.Y + 1.5f, b.Width, b.Height), 5f);
            using (SolidBrush br = new SolidBrush(Color.FromArgb(28, 18, 2)))
                Spaced(g, "JUGAR", fPlay, br, b, 5f);
        }
        else if (Maint)
        {
            // In maintenance, the title sits 9 px above centre and the MaintLeft text 15 px below
            // it.
            using (Font f = Px("Bahnschrift SemiBold Condensed", 21))
            using (SolidBrush br = new SolidBrush(Color.FromArgb(255, 214, 205)))
                Spaced(g, "MANTENIMIENTO", f, br, new RectangleF(b.X, b.Y - 9, b.Width, b.Height), 1.5f);
            using (StringFormat f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (SolidBrush br = new SolidBrush(Color.FromArgb(235, 255, 214, 205)))
                g.DrawString(MaintLeft(), fMono, br, new RectangleF(b.X, b.Y + 15, b.Width, b.Height), f);
        }
        else
        {
            // During a download with progress, the label shows a rounded percentage (0.437 gives
            // "44 %") and moves up 9 px to leave room for a speed line; otherwise it shows a fixed
            // word.
            bool showPct = state == St.Downloading && progress > 0;
            string txt = showPct ? ((int)Math.Round(Math.Min(1, progress) * 100)) + " %"
                       : (state == St.Downloading ? "ACTUALIZANDO" : "ESPERA…");
            using (SolidBrush br = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                Spaced(g, txt, fPlay2, br, new RectangleF(b.X + 1, b.Y - (showPct ? 9 : 0) + 1.5f, b.Width, b.Height), 2f);
            using (SolidBrush br = new SolidBrush(Color.FromArgb(240, 244, 250)))
                Spaced(g, txt, fPlay2, br, new RectangleF(b.X, b.Y - (showPct ? 9 : 0), b.Width, b.Height), 2f);
            if (showPct)
            {
                // The sub line is empty when speed is not positive; the ETA part is added only
                // while progress is below 1.
                string sub = speed > 0 ? Util.Size((long)speed) + "/s" + (speed > 0 && progress < 1 ? " · " + Eta() : "") : "";
                using (StringFormat f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (SolidBrush br = new SolidBrush(Color.FromArgb(235, 240, 244, 250)))
                    g.DrawString(sub, fMono, br, new RectangleF(b.X, b.Y + 16, b.Width, b.Height), f);
            }
        }

        // Only the active button gets the Play zone; in maintenance a zone exists when launching
        // is possible, but its click starts the game only while Ctrl is held.
        if (online) zones.Add(new Zone(bRect, Play));
        else if (Maint && CanLaunch()) zones.Add(new Zone(bRect, delegate {
            if ((ModifierKeys & Keys.Control) != 0) StartGame(null);
        }));
    }

    private void InitDesign()
    {
        fIcon = Mdl2 ? Px("Segoe MDL2 Assets", 17) : Px("Segoe UI Symbol", 17);
        fIconSm = Mdl2 ? Px("Segoe MDL2 Assets", 12) : Px("Segoe UI Symbol", 12);
        fMono = Px("Consolas", 12);
        fFoot = Px("Segoe UI", 11.5f);
        fStatus = Px("Segoe UI Semibold", 15);
        fFeat = Px("Segoe UI Semibold", 16.5f);
        fTag = Px("Bahnschrift SemiBold", 10.5f);
        fTab = Px("Bahnschrift SemiBold", 12.5f);
        fNum30 = Px("Bahnschrift SemiBold", 30);
        fNum19 = Px("Bahnschrift SemiBold", 19);
        fNum18 = Px("Bahnschrift SemiBold", 18);
    }

    /// <summary>
    /// A font that is not installed is replaced by a substitute, so a name that differs from the
    /// requested one means the font is missing; a constructor exception also counts as missing.
    /// </summary>
    private static bool HasFont(string name)
    {
        try { using (Font tf = new Font(name, 10)) return string.Equals(tf.Name, name, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// Maintenance overrides the state; Error and Ready have their own colours, and every other
    /// state uses accent2.
    /// </summary>
    private Color StateTarget()
    {
        if (Maint) return CMaint;
        if (state == St.Error) return CErr;
        if (state == St.Ready) return accent;
        return accent2;
    }

    // Estado → color de señal, con avance suave hacia el color objetivo.
    private void UpdateStateColor()
    {
        Color tg = StateTarget();
        // An empty sc means no colour yet, so the first call jumps straight to the target instead
        // of easing from black.
        if (sc.IsEmpty) { sc = tg; return; }
        Func<int, int, int> step = delegate(int add, int tgt)
        {
            int d = tgt - add;
            // Each channel moves a quarter of the gap per call and snaps once the gap is under 4:
            // from 100 toward 200 it goes to 125; from 198 it jumps to 200. Integer division keeps
            // each step small but never zero until the snap.
            return add + (Math.Abs(d) < 4 ? d : d / 4);
        };
        // The eased colour is rebuilt from RGB only, so it is always opaque.
        sc = Color.FromArgb(step(sc.R, tg.R), step(sc.G, tg.G), step(sc.B, tg.B));
    }

    private void Glyph(Graphics g, string key, RectangleF r, Color c, Font f)
    {
        string[] gl;
        // Unknown keys fall back to the "link" entry; index 0 is the MDL2 glyph and index 1 the
        // Segoe UI Symbol glyph.
        if (!Glyphs.TryGetValue(key, out gl)) gl = Glyphs["link"];
        TextRenderingHint hint = g.TextRenderingHint;
        // The caller's rendering hint is saved and restored so the forced anti-aliasing applies
        // only to this glyph.
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        using (SolidBrush br = new SolidBrush(c))
            g.DrawString(Mdl2 ? gl[0] : gl[1], f, br, new RectangleF(r.X, r.Y + (Mdl2 ? 1 : 0), r.Width, r.Height), sf);
        g.TextRenderingHint = hint;
    }

    private static string LinkIcon(Link l)
    {
        // An explicit icon is used only when it names an existing glyph; otherwise the lower-cased
        // link text is matched against keyword groups in order and the first hit wins, e.g.
        // "Descargar cliente" passes the account, shop and rank checks and returns "download".
        if (!string.IsNullOrEmpty(l.icon) && Glyphs.ContainsKey(l.icon)) return l.icon;
        string t = (l.text ?? "").ToLowerInvariant();
        if (t.Contains("regist") || t.Contains("cuenta") || t.Contains("crear") || t.Contains("account")) return "user";
        if (t.Contains("tienda") || t.Contains("shop") || t.Contains("don") || t.Contains("store")) return "shop";
        if (t.Contains("rank") || t.Contains("top")) return "rank";
        if (t.Contains("descarg") || t.Contains("download") || t.Contains("cliente")) return "download";
        if (t.Contains("info") || t.Contains("guía") || t.Contains("guia") || t.Contains("wiki") || t.Contains("ayuda")) return "info";
        if (t.Contains("web") || t.Contains("inicio") || t.Contains("página") || t.Contains("pagina") || t.Contains("home")) return "web";
        return "link";
    }

    private Bitmap Tinted(string type)
    {
        Bitmap bmp;
        if (tinted.TryGetValue(type, out bmp)) return bmp;
        Image sic = SocialIcon(type);
        if (sic == null) return null;
        // The first Icons.Data entry is read as an HTML colour; very dark colours (brightness
        // under 0.15) are swapped for a light fixed tone, others are lightened by 35 %.
        Color bc = ColorTranslator.FromHtml(Icons.Data[type][0]);
        bc = bc.GetBrightness() < 0.15f ? Color.FromArgb(235, 238, 245) : ControlPaint.Light(bc, 0.35f);
        bmp = new Bitmap(sic.Width, sic.Height, PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(bmp))
        using (ImageAttributes ia = new ImageAttributes())
        {
            // The matrix zeroes every source colour channel, keeps alpha, and adds the chosen
            // colour as an offset, so each pixel becomes that flat colour while keeping the icon's
            // original transparency.
            ia.SetColorMatrix(new ColorMatrix(new float[][]
            {
                new float[]{0,0,0,0,0}, new float[]{0,0,0,0,0}, new float[]{0,0,0,0,0}, new float[]{0,0,0,1,0},
                new float[]{bc.R/255f,bc.G/255f,bc.B/255f,0,1} }));
            g.DrawImage(sic, new Rectangle(0, 0, sic.Width, sic.Height), 0, 0, sic.Width, sic.Height, GraphicsUnit.Pixel, ia);
        }
        // The tinted bitmap is cached per type, so the colour work runs once; a type without icon
        // data returns null and is not cached.
        tinted[type] = bmp;
        return bmp;
    }
}
}
