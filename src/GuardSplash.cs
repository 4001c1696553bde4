/*
 * Shows a borderless, topmost splash window that animates a four-stage protection check and fades
 * in and out by itself. Outside code drives it through Step, Fail and Track, and Red and Completo
 * expose its state. A 33 ms timer updates opacity, moves the displayed percentage toward the
 * target from Objetivo, stamps okAt once success is reached, and invalidates. OnPaint then draws
 * everything from step, fail, shown and okAt over backgrounds that were tinted once in the
 * constructor. The window closes itself once a tracked process shows a main window, exits, or its
 * 12 s deadline passes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BelriNor
{
    public class GuardSplash : Form
    {
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int size);

        private const int SW = 704, SH = 384;

        /// <summary>
        /// Computed from the screen's horizontal DPI and floored at 1, so the 96-DPI layout never
        /// shrinks. For example, 144 DPI gives 1.5 and a 1056x576 client area.
        /// </summary>
        private readonly float S;                 // escala por DPI
        private readonly Stopwatch clock;

        private readonly string server, pc, version;
        /// <summary>
        /// Objetivo uses values 0 to 2 as an index into its base array, and any value of 3 or more
        /// means all stages are done.
        /// </summary>
        private int step = 0;                  // 0 módulo, 1 escudo, 2 integridad, 3 partida
        private string fail;                   // motivo si el acceso se bloqueó
        /// <summary>
        /// shown is the eased percentage the bar displays. stepStart is the time in seconds when
        /// the current step began. okAt stays -1 until shown first reaches 99.5 in the success
        /// state, and is then the time of that moment.
        /// </summary>
        private float shown = 0f, stepStart = 0f, okAt = -1f;

        private Process game;                  // la partida; se cierra el splash al arrancarla
        /// <summary>
        /// Deadline set by Track. After it passes, the splash closes even if the process never
        /// shows a window.
        /// </summary>
        private DateTime trackUntil = DateTime.MinValue;
        /// <summary>
        /// Once set, the timer stops polling the process and only fades the window out.
        /// </summary>
        private bool closing = false;

        private readonly System.Windows.Forms.Timer anim;
        private readonly Font fState, fTxt, fSmall;

        // Fondo en mapa de bits, a colores por estado sobre una copia re-matizada:
        // el paint solo blitea (nada de efectos GDI+ por frame).
        private Bitmap bgAzul, bgVerde, bgRojo;

        public bool Red { get; set; }
        public bool Tracking { get { return game != null; } }
        /// <summary>
        /// Requires okAt to be at least 0.6 s old, so the 0.45 s fade to the green background has
        /// finished before this reports true.
        /// </summary>
        public bool Completo { get { return step >= 3 && fail == null && shown >= 99.5f && okAt >= 0 && Seg - okAt >= 0.6f; } }

        protected override CreateParams CreateParams
        {
            // Bit 0x20000 is added to the base class style, not replacing it, so the other styles
            // stay as they were.
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x20000; return cp; }   // CS_DROPSHADOW
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The returned HRESULT is ignored, and any exception from the call is swallowed, so
            // the window still shows where DWM does not support the attribute.
            try { int p = 2; DwmSetWindowAttribute(Handle, 33, ref p, 4); } catch { }   // DWMWCP_ROUND
        }
        protected override bool ShowWithoutActivation { get { return true; } }   // no se roba el foco

        public GuardSplash(string server, Color accent, string pc)
        {
            this.server = server ?? ""; this.pc = pc ?? "";
            // ToString(3) keeps major.minor.build only.
            this.version = typeof(GuardSplash).Assembly.GetName().Version.ToString(3);

            clock = Stopwatch.StartNew();
            // Uses a desktop Graphics because the form has no handle yet at this point.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) { this.S = Math.Max(1f, g.DpiX / 96f); }

            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.ClientSize = new Size((int)(SW * S), (int)(SH * S));
            this.DoubleBuffered = true;
            // Lienzo = exactamente el panel (704x384)
            this.BackColor = Color.FromArgb(6, 9, 16);
            // Starts invisible. The timer adds 0.15 per tick, so the window is fully shown after
            // about 7 ticks, roughly 230 ms.
            this.Opacity = 0;
            this.Text = "CalreVo";

            fState = MakePx("Bahnschrift SemiBold", 13.5f);
            fTxt   = MakePx("Bahnschrift", 11.5f);
            fSmall = MakePx("Bahnschrift", 10f);

            // Must run after ClientSize is set, because Escalar sizes each bitmap from ClientSize.
            PrepararFondos();

            anim = new System.Windows.Forms.Timer { Interval = 33 };
            anim.Tick += delegate {
                if (game != null && !closing) {
                    // Process.Refresh discards cached process data, so MainWindowHandle and
                    // HasExited are read fresh. Any exception, such as from a process object that
                    // is no longer valid, is treated as a reason to close.
                    try { game.Refresh(); closing = DateTime.Now >= trackUntil || game.HasExited || game.MainWindowHandle != IntPtr.Zero; }
                    catch { closing = true; }
                }
                // Fading out at 0.12 per tick takes about 8 ticks from full opacity before the
                // timer stops and the form closes.
                if (closing) { Opacity -= 0.12; if (Opacity <= 0.02) { anim.Stop(); Close(); return; } }
                else if (Opacity < 1) Opacity = Math.Min(1, Opacity + 0.15);

                float target = Objetivo();
                // On success the bar moves by 20% of the remaining gap but at least 1.6 points per
                // tick, capped at 100. From 60 it moves 8 points, and near 99 it moves 1.6.
                // Otherwise it moves 12% of the gap, so it approaches the target without passing
                // it.
                if (step >= 3 && fail == null) shown = Math.Min(100f, shown + Math.Max(1.6f, (target - shown) * 0.2f));
                else shown += (target - shown) * 0.12f;
                // The okAt < 0 check makes this fire only once, which fixes the start time of the
                // green fade.
                if (step >= 3 && fail == null && shown >= 99.5f && okAt < 0) okAt = Seg;
                Invalidate();
            };
            anim.Start();
            FormClosed += delegate {
                anim.Stop();
                // The bitmaps are null when the resource was missing or failed to load.
                foreach (Bitmap b in new Bitmap[] { bgAzul, bgVerde, bgRojo }) if (b != null) b.Dispose();
                foreach (Font f in new Font[] { fState, fTxt, fSmall }) f.Dispose();
            };
        }

        // Fondo = guard-fondo.jpg (recurso embebido), reescalado al lienzo: azul
        // mientras protege, verde al cumplir los cuatro estados y rojo cuando el
        // acceso se bloquea.
        private void PrepararFondos()
        {
            try
            {
                using (Stream rs = typeof(GuardSplash).Assembly.GetManifestResourceStream("guard-fondo.jpg"))
                {
                    // A null stream means the resource is not embedded. All three bitmaps stay
                    // null and OnPaint draws the plain dark fill instead.
                    if (rs == null) { bgAzul = bgVerde = bgRojo = null; return; }
                    using (Image img = Image.FromStream(rs))
                    {
                        bgAzul  = Escalar(img, null);
                        // GDI+ multiplies the row vector [r g b a 1] by this matrix. Output red is
                        // .6r + .1b, green is g + .05b, and blue is .2r + .35b. A mid-grey of 0.5
                        // becomes (.35, .525, .275), which is green-dominant.
                        bgVerde = Escalar(img, new float[][] {
                            new float[] {.60f,0,.20f,0,0}, new float[] {0,1,0,0,0},
                            new float[] {.10f,.05f,.35f,0,0}, new float[] {0,0,0,1,0}, new float[] {0,0,0,0,1} });
                        // Output red is .3r + .4g + .5b, green is .15g, and blue is .2b. A
                        // mid-grey of 0.5 becomes (.6, .075, .1).
                        bgRojo  = Escalar(img, new float[][] {          // verde→rojo, azul→violeta
                            new float[] {.30f,0,0,0,0}, new float[] {.40f,.15f,0,0,0},
                            new float[] {.50f,0,.20f,0,0}, new float[] {0,0,0,1,0}, new float[] {0,0,0,0,1} });
                    }
                }
            }
            catch { bgAzul = bgVerde = bgRojo = null; }
        }

        private Bitmap Escalar(Image img, float[][] matriz)
        {
            // The bitmap matches the client area in device pixels, so OnPaint can draw it unscaled
            // at 0,0 and cover the whole window. This is also why the empty OnPaintBackground is
            // enough.
            Bitmap bmp = new Bitmap(ClientSize.Width, ClientSize.Height);
            using (Graphics g = Graphics.FromImage(bmp))
            using (ImageAttributes ia = new ImageAttributes())
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // With no matrix, the attributes are left as identity and the image is only
                // resized.
                if (matriz != null) ia.SetColorMatrix(new ColorMatrix(matriz));
                // El lienzo es exactamente el panel: estira el fondo entero
                g.DrawImage(img, new Rectangle(0, 0, bmp.Width, bmp.Height),
                    0, 0, img.Width, img.Height, GraphicsUnit.Pixel, ia);
            }
            return bmp;
        }

        // Tipografía a píxel exacto: la familia pedida si está instalada;
        // si no, Segoe UI Semibold.
        private static Font MakePx(string family, float px)
        {
            // When a family is missing, the Font constructor substitutes another family rather
            // than failing. The name check detects this, disposes the substitute and falls through
            // to the fallback font. Sizes are in pixels and are later multiplied by S through the
            // paint transform.
            try { Font f = new Font(family, px, FontStyle.Regular, GraphicsUnit.Pixel); if (string.Equals(f.Name, family, StringComparison.OrdinalIgnoreCase)) return f; f.Dispose(); }
            catch { }
            return new Font("Segoe UI Semibold", px, FontStyle.Regular, GraphicsUnit.Pixel);
        }

        // ===================================================================
        // LÓGICA
        // ===================================================================
        public void Step(int s) { if (s != step) { step = s; stepStart = Seg; } Invalidate(); }
        /// <summary>
        /// Freezes the bar, because Objetivo then returns the current shown value.
        /// </summary>
        public void Fail(string why) { fail = why; Invalidate(); Refresh(); }   // Refresh: pinta ya, sin depender del Tick

        public void Track(Process p)
        {
            // The window closes as soon as the process shows a window or exits, and at the latest
            // 12 s after this call.
            game = p; trackUntil = DateTime.Now.AddSeconds(12);
        }

        /// <summary>
        /// Seconds since construction. All animation timing (stepStart, okAt, and the ring and dot
        /// phases) uses this single clock.
        /// </summary>
        private float Seg { get { return clock.ElapsedMilliseconds / 1000f; } }
        private float Objetivo()
        {
            if (fail != null) return shown;
            if (step >= 3) return 100f;   // el puntero avanza de seguido hasta el 100%
            float[] bases = { 4, 30, 56 };
            // At step 1, 1.5 s in, the target is 30 + 13.5 = 43.5. The extra caps at 22 after
            // about 2.4 s, leaving the bar at 52, just below the next base of 56.
            return bases[step] + Math.Min(22f, (Seg - stepStart) * 9f);   // avanza suave pero siempre se mueve
        }

        // ===================================================================
        // DIBUJO
        // ===================================================================
        // OnPaint cubre el lienzo entero: sin borrado previo
        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float t = Seg;
            // Becomes true only after okAt is set, that is, once the bar has reached 99.5 with no
            // failure.
            bool verde = step >= 3 && fail == null && okAt >= 0;            // los cuatro en verde: el acento pasa a verde
            Color main = fail != null ? Bad : (verde ? Ok : Cy);

            // Fondo a pantalla completa, a colores
            if (bgAzul != null)
            {
                // Uses the red copy on failure and the blue copy otherwise. The green copy is only
                // blended over the blue one.
                g.DrawImageUnscaled(fail != null ? bgRojo : bgAzul, 0, 0);
                if (verde)                       // fundido al verde cuando los pasos terminan bien
                {
                    // Fades in linearly from okAt: half opacity at 0.225 s and full at 0.45 s.
                    float a = Math.Min(1f, (t - okAt) / 0.45f);
                    using (ImageAttributes ia = new ImageAttributes())
                    {
                        // Matrix33 scales the alpha channel, so the green copy is drawn with
                        // opacity a over the blue background.
                        ia.SetColorMatrix(new ColorMatrix { Matrix33 = a });
                        g.DrawImage(bgVerde, new Rectangle(0, 0, bgVerde.Width, bgVerde.Height),
                            0, 0, bgVerde.Width, bgVerde.Height, GraphicsUnit.Pixel, ia);
                    }
                }
            }
            else using (SolidBrush fb = new SolidBrush(Color.FromArgb(8, 12, 20))) g.FillRectangle(fb, ClientRectangle);   // fallback: panel oscuro plano

            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // From here on, all coordinates are in the 704x384 layout, and pixel-sized fonts are
            // scaled by S as well.
            g.ScaleTransform(S, S);                                           // de aquí en adelante, todo a px lógicos

            // ---- Anillo giratorio OUTLINE detrás del escudo ----
            float cx = 352, cy = 195;
            if (fail == null)
            {
                using (Pen rp = new Pen(Color.FromArgb(verde ? 70 : 110, main), verde ? 2.2f : 1.8f))
                {
                    // In green, a full circle pulses between radius 118 and 126. Otherwise three
                    // 55° arcs, 120° apart, rotate at 80° per second.
                    float r = verde ? 122 + 4 * (float)Math.Sin(t * 5) : 124;
                    if (verde) g.DrawEllipse(rp, cx - r, cy - r, r * 2, r * 2);
                    else
                    {
                        float rot = (t * 80) % 360;
                        for (int i = 0; i < 3; i++) g.DrawArc(rp, cx - r, cy - r, r * 2, r * 2, rot + i * 120, 55f);
                    }
                }
            }

            // Degradado para empotrar la franja en el pie del panel
            using (LinearGradientBrush fade = new LinearGradientBrush(
                new RectangleF(0, SH - 146, SW, 146), Color.FromArgb(0, 0, 0, 0), Color.FromArgb(185, 3, 6, 12), 90f))
                g.FillRectangle(fade, 0, SH - 145, SW, 145);

            // ---- Estado + porcentaje ----
            int pct = (int)Math.Round(Math.Min(100, shown));
            // The dots cycle through 1, 2 and 3 about three times per second. On failure, the
            // percentage shown is the value where the bar froze.
            string stLbl = fail != null ? "ACCESO BLOQUEADO · " + fail.ToUpperInvariant() + "  [ " + pct + "% ]"
                     : (verde ? "ENTORNO SEGURO ESTABLECIDO  [ 100% ]" : "ESTABLECIENDO ENTORNO SEGURO" + new string('.', 1 + (int)(t * 3) % 3) + "  [ " + pct + "% ]");
            Center(g, stLbl, fState, (fail != null || verde) ? main : Color.FromArgb(232, 238, 246), 264);

            // Barra roja también en el fallo (contexto de color; el % se queda donde estaba)
            Barra(g, pct, main);

            // ---- Grilla de estados (columnas fijas, formato [estado]) ----
            string[] etiq = { "MÓDULO PRINCIPAL", "ESCUDO DE RED", "ESCANEO DE INTEGRIDAD", "ANTI-MANIPULACIÓN" };
            // The order matches etiq: module, network or in-game protection, integrity,
            // anti-tamper. Each entry turns to its done text one step later than the entry below
            // it.
            string[] val = { "ACTIVO",
                             Red ? (step >= 3 ? "CONECTADO" : (step >= 2 ? "CONECTANDO" : "EN ESPERA")) : (step >= 3 ? "ACTIVA" : "PREPARANDO"),
                             step >= 2 ? "VERIFICADO" : (step >= 1 ? "EN CURSO" : "EN ESPERA"),
                             step >= 1 ? "LIMPIO" : "ESCANEANDO" };
            if (!Red) etiq[1] = "PROTECCIÓN EN PARTIDA";
            bool[] hecho = { true, step >= 3, step >= 2, step >= 1 };
            bool[] mal = { false, false, false, false };
            // Which row turns red depends on the step the failure arrived at. Step 0 marks the
            // last row, step 1 marks the integrity row, and any later step marks the second row.
            if (fail != null) {
                if (step == 0) { val[3] = "DETECTADO"; mal[3] = true; }
                else if (step == 1) { val[2] = "MODIFICADO"; mal[2] = true; }
                else { val[1] = "DENEGADO"; mal[1] = true; }
            }

            // Two columns centred at x 236 and 468, and two rows at y 308 and 325.
            Estado(g, etiq[0], val[0], hecho[0], mal[0], verde, 236, 308);
            Estado(g, etiq[1], val[1], hecho[1], mal[1], verde, 468, 308);
            Estado(g, etiq[2], val[2], hecho[2], mal[2], verde, 236, 325);
            Estado(g, etiq[3], val[3], hecho[3], mal[3], verde, 468, 325);

            // ---- Línea de licencia + ID de equipo ----
            string srv = server.Length > 28 ? server.Substring(0, 28) + "…" : server;
            using (SolidBrush lbl = new SolidBrush(Color.FromArgb(170, main)))
                g.DrawString("LICENCIA:", fSmall, lbl, 42, 350);
            // Measured with the trailing space, then pulled back 4 px, so the server name sits
            // right after the colon.
            float w1 = g.MeasureString("LICENCIA: ", fSmall).Width;
            using (SolidBrush vld = new SolidBrush(Color.FromArgb(235, 240, 248)))
                g.DrawString(srv, fSmall, vld, 42 + w1 - 4, 350);
            // Id del equipo centrado y la versión del Guard pegada al borde derecho
            Center(g, "ID DE EQUIPO  " + pc, fSmall, Color.FromArgb(140, 175, 190, 210), 350);
            using (SolidBrush vb = new SolidBrush(Color.FromArgb(140, 175, 190, 210)))
            {
                string ver = "VERSIÓN " + version;
                SizeF vs = g.MeasureString(ver, fSmall);
                g.DrawString(ver, fSmall, vb, 352f + 310f - vs.Width, 350);    // borde derecho del panel interior (42+620=662)
            }
        }

        // ===================================================================
        // PIEZAS
        // ===================================================================
        // Barra: hueco redondeado + 32 celdas
        private void Barra(Graphics g, int pct, Color main)
        {
            // The track is 360x13 logical px starting at (172, 284) and holds 32 cells.
            float bx = 172, by = 284, bw = 360, bh = 13; int pieces = 32;

            // Hueco
            using (GraphicsPath hole = Redondo(bx - 4, by - 4, bw + 8, bh + 8, 4))
            { using (SolidBrush hb = new SolidBrush(Color.FromArgb(150, 4, 8, 14))) g.FillPath(hb, hole);
              using (Pen hp = new Pen(Color.FromArgb(160, main), 1.3f)) g.DrawPath(hp, hole); }

            float cell = bw / pieces;                                 // 11.25px de paso
            // Each cell stands for 3.125%. For example, 50% fills 16 cells and 3% rounds 0.96 up
            // to 1 cell.
            int llenos = (int)Math.Round(pieces * pct / 100.0);
            for (int i = 0; i < pieces; i++)
            {
                RectangleF rc = new RectangleF(bx + i * cell + 1f, by, cell - 2.5f, bh);   // tejido, 2.5px de hueco
                if (i < llenos)
                {
                    using (SolidBrush halo = new SolidBrush(Color.FromArgb(70, main)))        // halo del acento
                        g.FillRectangle(halo, rc.X - 1, rc.Y - 1, rc.Width + 2, rc.Height + 2);
                    using (LinearGradientBrush lg = new LinearGradientBrush(rc,
                           ControlPaint.Light(main, 0.45f), main, 90f)) g.FillRectangle(lg, rc);
                }
                else
                    using (Pen p = new Pen(Color.FromArgb(50, main), 1f)) g.DrawRectangle(p, rc.X, rc.Y, rc.Width, rc.Height);
            }
        }

        private void Estado(Graphics g, string etiqueta, string valor, bool hecho, bool mal, bool todoOk, float cx, float y)
        {
            string pre = etiqueta + ": ", val = "[ " + valor + " ]";
            float w1 = g.MeasureString(pre, fTxt).Width, w2 = g.MeasureString(val, fTxt).Width;
            float x = cx - (w1 + w2 - 6f) / 2f;                      // conectores propios: 6px de kerning negativo
            using (SolidBrush bl = new SolidBrush(Color.FromArgb(205, 218, 228, 242))) g.DrawString(pre, fTxt, bl, x, y);
            // Colours by priority: red on failure, then green when everything is done, then light
            // cyan for a finished stage, and translucent cyan for a pending one.
            Color vc = mal ? Bad : (todoOk ? Ok : (hecho ? ControlPaint.Light(Cy, .35f) : Color.FromArgb(200, Cy)));
            using (SolidBrush vb = new SolidBrush(vc)) g.DrawString(val, fTxt, vb, x + w1 - 6, y);
        }

        /// <summary>
        /// Centres text on x 352, half of the 704-px layout width.
        /// </summary>
        private void Center(Graphics g, string s, Font f, Color c, float y)
        {
            SizeF sz = g.MeasureString(s, f);
            using (SolidBrush b = new SolidBrush(c)) g.DrawString(s, f, b, 352f - sz.Width / 2, y);
        }

        /// <summary>
        /// Builds the outline from four corner arcs, clockwise from the top-left, and CloseFigure
        /// adds the straight edges between them. It assumes r is at most half of w and h.
        /// </summary>
        private static GraphicsPath Redondo(float x, float y, float w, float h, float r)
        {
            GraphicsPath p = new GraphicsPath();
            float d = r * 2;
            p.AddArc(x, y, d, d, 180, 90);
            p.AddArc(x + w - d, y, d, d, 270, 90);
            p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
            p.AddArc(x, y + h - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }

        // Acento del Launcher (BelriNor.Brand).
        private static readonly Color Cy       = Brand.Cyan;               // Cyan (acento de marca)
        /// <summary>
        /// The success and failure colours used for the text, the ring, the bar and the status
        /// values.
        /// </summary>
        private static readonly Color Ok       = Color.FromArgb(95, 224, 138);
        private static readonly Color Bad      = Color.FromArgb(240, 82, 82);
    }
}
