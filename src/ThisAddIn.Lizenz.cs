/*
 * Shows a fixed-size form that asks for the licence key, with a hint, an upper-casing text box and
 * two buttons stacked in a one-column layout that sets the window size. Only when the form closes
 * with OK is the trimmed input stored in Schluessel, so callers read that property after the
 * dialog ends.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElveVo
{
    /// <summary>
    /// Fragt den Lizenzschlüssel ab. Geprüft wird an anderer Stelle.
    /// </summary>
    internal class LizenzDialog : Form
    {
        private readonly TextBox _eingabe;

        /// <summary>
        /// Null unless the dialog closed through OK; then the trimmed text, which may be empty.
        /// </summary>
        internal string Schluessel { get; private set; }

        internal LizenzDialog()
        {
            Text = "ITS MailPGP – Lizenz";
            Symbol.Setze(this);

            // Skaliert nach der Schrift, damit Texte auf skalierten Bildschirmen nicht abgeschnitten werden.
            AutoScaleMode = AutoScaleMode.Font;

            // Das Fenster misst sich an seinem Inhalt.
            AutoSize = true;
            // GrowAndShrink keeps the form at its content's preferred size, so together with the
            // fixed border the user cannot resize it.
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;

            // Ein Platzhalter erledigt die Breite: Er ist mit der Schrift dieses Fensters
            // ausgemessen und hält mindestens Platz für einen vollen Schlüssel bereit.
            var inhalt = new TableLayoutPanel()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Padding = new Padding(16),
                Dock = DockStyle.Fill,
            };
            var hinweis = new Label() { AutoSize = true, Text = "Bitte geben Sie Ihren Lizenzschlüssel ein.\nSie haben ihn von IT-Mirilin erhalten." };
            _eingabe = new TextBox()
            {
                Dock = DockStyle.Fill,
                CharacterCasing = CharacterCasing.Upper,
                Margin = new Padding(3, 10, 3, 10),
                MinimumSize = new Size(TextRenderer.MeasureText("XXXX-XXXX-XXXX-XXXX-reserve", Font).Width, 0),
            };
            var knoepfe = new FlowLayoutPanel()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill,
            };
            var ok = new Button() { Text = "Freischalten", AutoSize = true, DialogResult = DialogResult.OK };
            var abbrechen = new Button() { Text = "Abbrechen", AutoSize = true, DialogResult = DialogResult.Cancel };
            // With right-to-left flow the first added control sits rightmost, so Cancel ends up on
            // the right and OK to its left.
            knoepfe.Controls.Add(abbrechen);
            knoepfe.Controls.Add(ok);

            inhalt.Controls.Add(hinweis);
            inhalt.Controls.Add(_eingabe);
            inhalt.Controls.Add(knoepfe);
            Controls.Add(inhalt);

            // Enter triggers OK and Escape triggers Cancel; both close the form with their
            // DialogResult.
            AcceptButton = ok;
            CancelButton = abbrechen;
            FormClosing += (s, e) =>
            {
                // DialogResult is already set when FormClosing runs; closing through the title bar
                // yields Cancel, which leaves Schluessel null.
                if (DialogResult == DialogResult.OK) Schluessel = _eingabe.Text.Trim();
            };
        }
    }
}
