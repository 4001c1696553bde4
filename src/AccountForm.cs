using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelriNor
{
    // Diálogo para añadir una cuenta (mismo estilo que Ask)
    public class AccountForm : Form
    {
        /// <summary>
        /// Stays null until Accept succeeds, so it holds an account only when the dialog closed
        /// with OK.
        /// </summary>
        public Account Result { get; private set; }
        private readonly TextBox tAlias, tUser, tPass;
        private readonly Label lErr;

        public AccountForm(Color accent)
        {
            Text = "Añadir cuenta"; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(14, 19, 29); ForeColor = Color.FromArgb(242, 238, 230); Font = new Font("Segoe UI", 10f);
            AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(340, 262);
            // Fields sit 60 px apart. Field puts each label at y and its box 24 px below.
            tAlias = Field("Nombre para mostrar (opcional)", 14, 0, false);
            // The user name is capped at 10 characters. A max of 0 leaves the TextBox default
            // limit.
            tUser = Field("Usuario", 74, 10, false);
            tPass = Field("Contraseña", 134, 0, true);
            lErr = new Label { AutoSize = true, Location = new Point(16, 190), ForeColor = Color.FromArgb(255, 107, 94) };
            Button ok = new Button { Text = "Añadir", Location = new Point(224, 216), Size = new Size(100, 32), FlatStyle = FlatStyle.Flat, BackColor = accent, ForeColor = Color.FromArgb(20, 14, 2) };
            ok.FlatAppearance.BorderSize = 0;
            // The OK button has no DialogResult, so a rejected Accept keeps the dialog open.
            // Accept sets OK itself.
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
            // The user name is trimmed but the password is kept as typed, so a password of only
            // spaces is accepted.
            if (user == "" || tPass.Text == "") { lErr.Text = "Escribe el usuario y la contraseña."; return; }
            Result = new Account { alias = tAlias.Text.Trim(), user = user, pass = tPass.Text };
            DialogResult = DialogResult.OK;
        }
    }
}
