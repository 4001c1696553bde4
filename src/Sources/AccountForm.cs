using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelriNor
{
    // Diálogo para añadir una cuenta (mismo estilo que Ask)
    public class AccountForm : Form
    {
        public Account Result { get; private set; }
        private readonly TextBox tAlias, tUser, tPass;
        private readonly Label lErr;

        public AccountForm(Color accent)
        {
            Text = "Añadir cuenta"; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(14, 19, 29); ForeColor = Color.FromArgb(242, 238, 230); Font = new Font("Segoe UI", 10f);
            AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(340, 262);
            tAlias = Field("Nombre para mostrar (opcional)", 14, 0, false);
            tUser = Field("Usuario", 74, 10, false);
            tPass = Field("Contraseña", 134, 0, true);
            lErr = new Label { AutoSize = true, Location = new Point(16, 190), ForeColor = Color.FromArgb(255, 107, 94) };
            Button ok = new Button { Text = "Añadir", Location = new Point(224, 216), Size = new Size(100, 32), FlatStyle = FlatStyle.Flat, BackColor = accent, ForeColor = Color.FromArgb(20, 14, 2) };
            ok.FlatAppearance.BorderSize = 0;
            ok.Click += delegate { Accept(); };
            Button no = new Button { Text = "Cancelar", Location = new Point(120, 216), Size = new Size(96, 32), DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
            Controls.Add(lErr); Controls.Add(ok); Controls.Add(no); AcceptButton = ok; CancelButton = no;
        }

        private TextBox Field(string label, int y, int max, bool pass)
        {
            Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(16, y), ForeColor = Color.FromArgb(154, 163, 181) });
            TextBox box = new TextBox { Location = new Point(16, y + 24), Width = 308, BackColor = Color.FromArgb(21, 27, 40), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = pass };
            if (max > 0) box.MaxLength = max;
            Controls.Add(box);
            return box;
        }

        // Sin usuario o contraseña el diálogo sigue abierto
        private void Accept()
        {
            string user = tUser.Text.Trim();
            if (user == "" || tPass.Text == "") { lErr.Text = "Escribe el usuario y la contraseña."; return; }
            Result = new Account { alias = tAlias.Text.Trim(), user = user, pass = tPass.Text };
            DialogResult = DialogResult.OK;
        }
    }

    // Mensaje del servidor de protección: ventanita encima de todo que se cierra sola
    public class AvisoGuard : Form
    {
        public AvisoGuard(string server, string text, Color accent)
        {
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
            StartPosition = FormStartPosition.Manual; BackColor = Color.FromArgb(13, 17, 26);
            Size = new Size(360, 110);
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(wa.Right - Width - 16, wa.Bottom - Height - 16);
            Label head = new Label { Text = "Aviso de " + server, Dock = DockStyle.Top, Height = 30, ForeColor = accent,
                Font = new Font("Segoe UI Semibold", 10.5f), Padding = new Padding(12, 8, 12, 0) };
            Label body = new Label { Text = text, Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font("Segoe UI", 10f), Padding = new Padding(12, 4, 12, 8) };
            Controls.Add(body); Controls.Add(head);
            foreach (Control c in new Control[] { this, head, body }) c.Click += delegate { Close(); };
            Timer t = new Timer { Interval = 12000 };
            t.Tick += delegate { t.Stop(); t.Dispose(); Close(); };
            t.Start();
        }
    }

    // Fondo animado (campo video): los fotogramas salen del GIF animado con System.Drawing
    public class BgVideo : IDisposable
    {
        public bool play;
        private readonly Image img;
        private readonly System.Drawing.Imaging.FrameDimension dim;
        private readonly int[] delays;
        private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        private readonly int total;
        private int shown = -1;

        public BgVideo(string path)
        {
            img = Image.FromStream(new System.IO.MemoryStream(System.IO.File.ReadAllBytes(path)));
            dim = new System.Drawing.Imaging.FrameDimension(img.FrameDimensionsList[0]);
            int n = img.GetFrameCount(dim);
            delays = new int[n];
            try
            {
                byte[] v = img.GetPropertyItem(0x5100).Value;   // PropertyTagFrameDelay, centésimas
                for (int i = 0; i < n && i * 4 + 3 < v.Length; i++) delays[i] = BitConverter.ToInt32(v, i * 4) * 10;
            }
            catch { }
            for (int i = 0; i < n; i++) { if (delays[i] <= 0) delays[i] = 100; total += delays[i]; }
        }

        // Fotograma actual; quieto mientras no se reproduce
        public Image Frame
        {
            get
            {
                int f = 0;
                if (play)
                {
                    long t = clock.ElapsedMilliseconds % total;
                    while (f < delays.Length - 1 && t >= delays[f]) { t -= delays[f]; f++; }
                }
                else if (shown >= 0) f = shown;
                if (f != shown) { img.SelectActiveFrame(dim, f); shown = f; }
                return img;
            }
        }

        public void Dispose() { img.Dispose(); }
    }
}
