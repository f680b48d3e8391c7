/*
 * Builds and shows the settings form from a freshly loaded Einstellungen object, laid out as an
 * eight-row single-column grid. Each editor starts with the stored value. The form's FormClosing
 * handler runs Speichern only when the dialog closes with DialogResult.OK, so leaving any other
 * way saves nothing. Speichern writes every field back into the same object loaded at the start
 * and then persists it. SkaliertX converts the fixed 96-DPI sizes to the current monitor, and
 * SchluesselEintrag gives the sender-key list separate display text and stored value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElveVo
{
    /// <summary>Dialog für Regeln und Einstellungen.</summary>
    internal class EinstellungenDialog : Form
    {
        /// <summary>
        /// Speichern reads the cells by index (0 pattern, 1 encrypt flag, 2 key), so the column
        /// order added below must stay as it is.
        /// </summary>
        private readonly DataGridView _regeln;
        private readonly TextBox _zentralerPfad;
        private readonly TextBox _zustaendigkeitPfad;
        private readonly CheckBox _sicherung;
        private readonly CheckBox _ersetzen;
        private readonly ComboBox _gesendetSchluessel;
        private readonly TextBox _lizenzSchluessel;

        internal EinstellungenDialog()
        {
            // This instance is captured by the FormClosing handler and handed to Speichern.
            // Properties this dialog does not edit therefore keep the values they had when it was
            // loaded.
            var einst = Einstellungen.Laden();

            Text = "MailPGP – Einstellungen";
            Symbol.Setze(this);

            // The sizes below are in 96-DPI pixels and pass through SkaliertX, so font scaling
            // and DPI scaling add up here.
            AutoScaleMode = AutoScaleMode.Font;   // passt sich der Schriftgröße an
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            // SkaliertX scales a 96-DPI pixel value to the monitor DPI. For example, 600 at
            // 144 DPI becomes 900.
            ClientSize = new Size(SkaliertX(600), SkaliertX(560));
            // Lets the user enlarge the window but not shrink it below roughly 520×480 at 96 DPI.
            MinimumSize = new Size(SkaliertX(520), SkaliertX(480));

            // With one column and no explicit cell positions, each raster.Controls.Add fills the
            // next row. The order of the Add calls below must therefore match the RowStyles order.
            var raster = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                Padding = new Padding(12),
                AutoSize = false
            };
            raster.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // Zeile 0: Zentrale Regeldatei
            raster.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // Zeile 1: Zuständigkeiten
            // This is the only percentage row, so the rule grid takes all height left over by the
            // auto-sized rows.
            raster.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // Zeile 2: Regeln (Grid)
            raster.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // Zeile 3: Sicherung
            raster.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // Zeile 4: Ersetzen
            raster.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // Zeile 5: Absender-Schlüssel
            raster.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // Zeile 6: Lizenzschlüssel
            raster.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // Zeile 7: Schaltflächen

            // Zeile 0 – Zentrale Regeldatei
            var zeileZentral = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 3,
                RowCount = 1
            };
            // The label and button keep their natural width, and the middle column with the text
            // box takes the rest.
            zeileZentral.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            zeileZentral.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            zeileZentral.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            zeileZentral.Controls.Add(new Label
            {
                Text = "Zentrale Regeldatei (Serverpfad, optional):",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 6, 0)
            }, 0, 0);
            // A stored null path is shown as an empty box, and Speichern turns an empty box back
            // into null.
            _zentralerPfad = new TextBox { Text = einst.ZentralerRegelPfad ?? "", Dock = DockStyle.Fill };
            zeileZentral.Controls.Add(_zentralerPfad, 1, 0);
            var btnZentral = new Button { Text = "…", AutoSize = true, Margin = new Padding(6, 0, 0, 0) };
            btnZentral.Click += (s, ev) =>
            {
                // CheckFileExists = false lets the user choose a path that does not exist yet. The
                // using block disposes the file dialog after it closes.
                using (var dlg = new OpenFileDialog { Filter = "Regeldatei (*.txt;*.csv)|*.txt;*.csv|Alle Dateien|*.*", CheckFileExists = false })
                    if (dlg.ShowDialog() == DialogResult.OK) _zentralerPfad.Text = dlg.FileName;
            };
            zeileZentral.Controls.Add(btnZentral, 2, 0);
            raster.Controls.Add(zeileZentral);

            // Zeile 1 – Zuständigkeiten
            var zeileZustaendigkeit = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 3,
                RowCount = 1
            };
            zeileZustaendigkeit.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            zeileZustaendigkeit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            zeileZustaendigkeit.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            zeileZustaendigkeit.Controls.Add(new Label
            {
                Text = "Zuständigkeiten geteilte Postfächer (Serverpfad, optional):",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 6, 0)
            }, 0, 0);
            _zustaendigkeitPfad = new TextBox { Text = einst.ZustaendigkeitPfad ?? "", Dock = DockStyle.Fill };
            zeileZustaendigkeit.Controls.Add(_zustaendigkeitPfad, 1, 0);
            var btnZustaendigkeit = new Button { Text = "…", AutoSize = true, Margin = new Padding(6, 0, 0, 0) };
            btnZustaendigkeit.Click += (s, ev) =>
            {
                // Same pattern as the central rule file row, but the filter offers only .txt files
                // by default.
                using (var dlg = new OpenFileDialog { Filter = "Textdatei (*.txt)|*.txt|Alle Dateien|*.*", CheckFileExists = false })
                    if (dlg.ShowDialog() == DialogResult.OK) _zustaendigkeitPfad.Text = dlg.FileName;
            };
            zeileZustaendigkeit.Controls.Add(btnZustaendigkeit, 2, 0);
            raster.Controls.Add(zeileZustaendigkeit);

            // Zeile 2 – Regelgrid
            _regeln = new DataGridView
            {
                Dock = DockStyle.Fill,
                MinimumSize = new Size(0, SkaliertX(140)),
                AllowUserToAddRows = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
            };
            // The fill weights 40/20/40 split the grid width 2:1:2. For example, about 500 px of
            // column space gives roughly 200, 100 and 200 px.
            var spalteMuster = new DataGridViewTextBoxColumn { HeaderText = "Domain oder Adresse", FillWeight = 40 };
            var spalteVer = new DataGridViewCheckBoxColumn { HeaderText = "verschlüsseln", FillWeight = 20 };
            var spalteSchluessel = new DataGridViewTextBoxColumn
            {
                HeaderText = "Schlüssel (optional)",
                FillWeight = 40,
                ToolTipText = "Fester Schlüssel für alle Empfänger dieser Regel, z. B. schluessel@domain.de. Leer = Schlüssel des Empfängers."
            };
            _regeln.Columns.Add(spalteMuster);
            _regeln.Columns.Add(spalteVer);
            _regeln.Columns.Add(spalteSchluessel);
            // Rows appear in stored order, and each value goes to its column by position.
            foreach (var r in einst.LokaleRegeln)
                _regeln.Rows.Add(r.Muster, r.Verschluesseln, r.Schluessel);
            raster.Controls.Add(_regeln);

            // Zeile 3 – Sicherung
            _sicherung = new CheckBox
            {
                Text = "Verschlüsseltes Original als Sicherung anhängen",
                AutoSize = true,
                Checked = einst.OriginalAlsSicherung
            };
            raster.Controls.Add(_sicherung);

            // Zeile 4 – Ersetzen
            _ersetzen = new CheckBox
            {
                Text = "Empfangene Mail durch entschlüsselte Fassung ersetzen",
                AutoSize = true,
                Checked = einst.OriginalErsetzen
            };
            raster.Controls.Add(_ersetzen);

            // Zeile 5 – Absender-Schlüssel
            var zeileGesendet = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 1
            };
            zeileGesendet.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            zeileGesendet.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            zeileGesendet.Controls.Add(new Label
            {
                Text = "Schlüssel für gesendete Mails:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 6, 0)
            }, 0, 0);
            // DropDownList allows no free text, so the selection is always one of the
            // SchluesselEintrag items added here.
            _gesendetSchluessel = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            // The empty Wert marks the automatic choice, and Speichern stores it as null.
            _gesendetSchluessel.Items.Add(new SchluesselEintrag { Anzeige = "(automatisch – eigene Absender-Adresse)", Wert = "" });
            try
            {
                // Each secret key becomes one entry that shows the user ID and key ID and stores
                // the KeyId as its value.
                foreach (var s in GnuPg.GeheimeSchluessel())
                    _gesendetSchluessel.Items.Add(new SchluesselEintrag { Anzeige = s.Benutzer + "  (" + s.KeyId + ")", Wert = s.KeyId });
            }
            catch { /* gpg fehlt – nur die Auto-Option bleibt */ }
            // The automatic entry is the default. The loop below selects a stored key if it
            // matches a Wert case-insensitively. A stored key or address that is not listed gets
            // an entry of its own, so saving keeps it.
            _gesendetSchluessel.SelectedIndex = 0;
            // A null stored key becomes "" here, which matches the automatic entry at index 0.
            var aktuellerSchluessel = (einst.GesendetSchluessel ?? "").Trim();
            for (int i = 0; i < _gesendetSchluessel.Items.Count; i++)
                if (((SchluesselEintrag)_gesendetSchluessel.Items[i]).Wert
                    .Equals(aktuellerSchluessel, StringComparison.OrdinalIgnoreCase))
                { _gesendetSchluessel.SelectedIndex = i; break; }
            // Items.Add returns the new index. For example, a stored "ABCD1234" that is missing
            // from the gpg list is appended and selected, so it is shown and saved again
            // unchanged.
            if (_gesendetSchluessel.SelectedIndex == 0 && aktuellerSchluessel != "")
                _gesendetSchluessel.SelectedIndex = _gesendetSchluessel.Items.Add(new SchluesselEintrag { Anzeige = aktuellerSchluessel, Wert = aktuellerSchluessel });
            zeileGesendet.Controls.Add(_gesendetSchluessel, 1, 0);
            raster.Controls.Add(zeileGesendet);

            // Zeile 6 – Lizenzschlüssel
            var zeileLizenz = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 1
            };
            zeileLizenz.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            zeileLizenz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            zeileLizenz.Controls.Add(new Label
            {
                Text = "Lizenzschlüssel:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 6, 0)
            }, 0, 0);
            // A stored null license key is shown empty, and Speichern stores a blank box as null
            // again.
            _lizenzSchluessel = new TextBox { Text = einst.Lizenzschluessel ?? "", Dock = DockStyle.Fill };
            zeileLizenz.Controls.Add(_lizenzSchluessel, 1, 0);
            raster.Controls.Add(zeileLizenz);

            // Zeile 7 – Schaltflächen
            var schaltleiste = new FlowLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft
            };
            // Setting DialogResult on the buttons makes a click close the modal form with that
            // result, which the FormClosing handler then checks.
            var ok = new Button { Text = "Speichern", AutoSize = true, DialogResult = DialogResult.OK };
            var abbrechen = new Button { Text = "Abbrechen", AutoSize = true, DialogResult = DialogResult.Cancel };
            // With right-to-left flow the first control added sits at the far right, so Abbrechen
            // ends up right of Speichern.
            schaltleiste.Controls.Add(abbrechen);
            schaltleiste.Controls.Add(ok);
            raster.Controls.Add(schaltleiste);

            Controls.Add(raster);
            // Enter triggers Speichern and Escape triggers Abbrechen.
            AcceptButton = ok;
            CancelButton = abbrechen;

            // Saving happens here rather than in the button's Click handler, so every way of
            // closing with OK, including Enter, goes through Speichern.
            FormClosing += (s, ev) =>
            {
                if (DialogResult == DialogResult.OK)
                    Speichern(einst);
            };
        }

        /// <summary>
        /// Blank text fields become null and others are trimmed. The local rules are cleared and
        /// rebuilt from the grid, and the result is persisted and logged. For example, a row "
        /// firma.de " checked with an empty key becomes Muster "firma.de", Verschluesseln true,
        /// Schluessel null.
        /// </summary>
        private void Speichern(Einstellungen e)
        {
            e.ZentralerRegelPfad = string.IsNullOrWhiteSpace(_zentralerPfad.Text) ? null : _zentralerPfad.Text.Trim();
            e.ZustaendigkeitPfad = string.IsNullOrWhiteSpace(_zustaendigkeitPfad.Text) ? null : _zustaendigkeitPfad.Text.Trim();
            e.OriginalAlsSicherung = _sicherung.Checked;
            e.OriginalErsetzen = _ersetzen.Checked;
            var gewaehlt = _gesendetSchluessel.SelectedItem as SchluesselEintrag;
            // Both the automatic entry (Wert "") and no selection at all are stored as null.
            e.GesendetSchluessel = gewaehlt == null || gewaehlt.Wert == "" ? null : gewaehlt.Wert;
            e.Lizenzschluessel = string.IsNullOrWhiteSpace(_lizenzSchluessel.Text) ? null : _lizenzSchluessel.Text.Trim();
            // The grid fully replaces the stored list, so a row deleted in the grid is gone after
            // saving.
            e.LokaleRegeln.Clear();
            foreach (DataGridViewRow zeile in _regeln.Rows)
            {
                // Skips the empty placeholder row that AllowUserToAddRows keeps at the bottom.
                if (zeile.IsNewRow) continue;
                var muster = zeile.Cells[0].Value as string;
                // Rows without a pattern are dropped silently, even if a key or check mark was
                // entered.
                if (string.IsNullOrWhiteSpace(muster)) continue;
                // A check box cell that was never touched may hold null rather than a bool. The
                // pattern match treats that as false.
                bool ver = zeile.Cells[1].Value is bool haken && haken;
                var schl = zeile.Cells[2].Value as string;
                e.LokaleRegeln.Add(new SendeRegel
                {
                    Muster = muster.Trim(),
                    Verschluesseln = ver,
                    Schluessel = string.IsNullOrWhiteSpace(schl) ? null : schl.Trim()
                });
            }
            e.Speichern();
            // The logged count is taken after rebuilding, so it covers only the rows that were
            // kept.
            Protokoll.Schreiben("Einstellungen gespeichert (" + e.LokaleRegeln.Count + " lokale Regeln).");
        }

        /// <summary>
        /// Uses the horizontal DPI for heights as well. A Graphics object is created and disposed
        /// on every call.
        /// </summary>
        private int SkaliertX(int px) { using (Graphics g = CreateGraphics()) return (int)Math.Round(px * (g.DpiX / 96.0)); }

        /// <summary>
        /// The combo box shows ToString, that is Anzeige, while Speichern reads Wert. This lets the
        /// display text and the stored key differ.
        /// </summary>
        private class SchluesselEintrag
        {
            public string Anzeige;
            public string Wert;
            public override string ToString() { return Anzeige; }
        }
    }
}
