using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelriNor
{
    // Mensaje del servidor de protección: ventanita encima de todo que se cierra sola
    public class AvisoGuard : Form
    {
        public AvisoGuard(string server, string text, Color accent)
        {
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
            StartPosition = FormStartPosition.Manual; BackColor = Color.FromArgb(13, 17, 26);
            Size = new Size(360, 110);
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Bottom-right of the primary screen's working area, 16 px in from both edges, so it
            // stays clear of the taskbar.
            Location = new Point(wa.Right - Width - 16, wa.Bottom - Height - 16);
            Label head = new Label { Text = "Aviso de " + server, Dock = DockStyle.Top, Height = 30, ForeColor = accent,
                Font = new Font("Segoe UI Semibold", 10.5f), Padding = new Padding(12, 8, 12, 0) };
            Label body = new Label { Text = text, Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font("Segoe UI", 10f), Padding = new Padding(12, 4, 12, 8) };
            // Body is added before head so the header docks first and takes its 30 px strip, and
            // the body fills the rest.
            Controls.Add(body); Controls.Add(head);
            foreach (Control c in new Control[] { this, head, body }) c.Click += delegate { Close(); };
            // Closes itself after 12 s unless clicked first. The timer stops and disposes itself
            // in its own tick.
            Timer t = new Timer { Interval = 12000 };
            t.Tick += delegate { t.Stop(); t.Dispose(); Close(); };
            t.Start();
        }
    }
}
