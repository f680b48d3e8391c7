/*
 * Asks for the password of one private key. The form shows the key's user and ID and takes the
 * entry in a masked box. The text is copied into Kennwort only when the dialog closes with the OK
 * result, so after a cancel Kennwort stays null for the caller to read.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElveVo
{
    /// <summary>
    /// Kleiner Dialog für das Kennwort eines privaten Schlüssels.
    /// </summary>
    internal class KennwortDialog : Form
    {
        /// <summary>
        /// Masked entry box; it is read only by the FormClosing handler.
        /// </summary>
        private readonly TextBox _eingabe;

        /// <summary>Das eingegebene Kennwort. Erst nach dem Drücken von „OK" gefüllt.</summary>
        internal string Kennwort { get; private set; }

        internal KennwortDialog(GeheimSchluessel schluessel)
        {
            Text = "ITS MailPGP – Kennwort erforderlich";
            Symbol.Setze(this);

            // The form and its single-column table grow and shrink with their children, and the
            // fixed dialog border stops the user from resizing the result.
            AutoScaleMode = AutoScaleMode.Font;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;

            var layout = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Padding = new Padding(14),
                Dock = DockStyle.Fill,
            };

            var anleitung = new Label
            {
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(0, 0),
                Text = "Eine verschlüsselte Mail benötigt das Kennwort für den Schlüssel:",
            };

            var empfaenger = new Label
            {
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
                Margin = new Padding(3, 8, 3, 8),
                Text = schluessel.Benutzer + "\n(Kennung " + schluessel.KeyId + ")",
            };

            _eingabe = new TextBox
            {
                UseSystemPasswordChar = true,
                Dock = DockStyle.Fill,
                MinimumSize = new System.Drawing.Size(System.Windows.Forms.TextRenderer.MeasureText("MMMMMMMMMMMMMMMMMMMMMMMM", Font).Width, 0),
            };

            var hinweis = new Label
            {
                AutoSize = true,
                ForeColor = SystemColors.GrayText,
                Margin = new Padding(3, 8, 3, 8),
                Text = "Das Kennwort wird bis zum Beenden von Outlook gemerkt.",
            };

            var knopfLeiste = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill,
            };
            var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
            var abbruch = new Button { Text = "Abbrechen", AutoSize = true, DialogResult = DialogResult.Cancel };
            // With right-to-left flow the first control added sits at the right edge, so Abbrechen
            // ends up rightmost with OK to its left.
            knopfLeiste.Controls.Add(abbruch);
            knopfLeiste.Controls.Add(ok);

            layout.Controls.Add(anleitung);
            layout.Controls.Add(empfaenger);
            layout.Controls.Add(_eingabe);
            layout.Controls.Add(hinweis);
            layout.Controls.Add(knopfLeiste);

            Controls.Add(layout);
            // Enter triggers OK and Escape triggers Abbrechen; each button's DialogResult closes
            // the dialog with that result.
            AcceptButton = ok;
            CancelButton = abbruch;

            // Any close with a result other than OK leaves Kennwort unchanged, so it stays null.
            FormClosing += (s, e) =>
            {
                if (DialogResult == DialogResult.OK)
                    Kennwort = _eingabe.Text;
            };
        }
    }
}
