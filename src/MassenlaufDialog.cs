/*
 * Decrypts all mails of one Outlook folder without blocking the UI. When the form is shown,
 * Starten reads the folder's item table and collects the EntryIDs of IPM.Note items. A 200 ms
 * timer then calls Schritt, which opens up to three of these items per tick and passes each mail
 * to MailEntschluessler.Verarbeite. Zaehlen tallies each result. _index is the shared position
 * between steps and the count reported in the log summary. The summary is written once on
 * completion or, if the run was started, on early closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace ElveVo
{
    /// <summary>
    /// Ordner-Massenlauf mit Fortschritt. Die Verarbeitung läuft auf dem Oberflächen-Thread: ein Timer arbeitet
    /// die Mails der Reihe nach ab. Schließt das Formular, endet der Lauf.
    /// </summary>
    internal class MassenlaufDialog : Form
    {
        private readonly Outlook.Folder _ordner;
        private readonly ProgressBar _balken;
        private readonly Label _text;
        private readonly Button _pauseKnopf;
        private readonly Button _abbrechen;
        private readonly Timer _timer;
        /// <summary>
        /// A fixed snapshot taken by Starten. Mails that arrive in the folder later are not
        /// processed in this run.
        /// </summary>
        private readonly List<string> _kennungen = new List<string>();
        private int _index;
        private bool _pause;
        private bool _laeuft;
        private bool _fertig;

        // Zähler
        private int _entschluesselt, _schonFertig, _keinePgp, _keinSchluessel, _fehler, _konflikt, _uebersprungen;

        internal MassenlaufDialog(Outlook.Folder ordner)
        {
            _ordner = ordner;
            Text = "MailPGP – Ordner entschlüsseln";
            Symbol.Setze(this);

            // passt sich der Schriftgröße an
            AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            AutoSize = true;                            // wächst mit der Schriftgröße — kein abgeschnittener Rand
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var panel = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Padding = new Padding(14)
            };
            _text = new Label { AutoSize = true, Text = "Mails werden gezählt …", Margin = new Padding(3, 3, 3, 8) };
            // For example, 420 px at 120 DPI becomes 525 px wide.
            _balken = new ProgressBar { Width = SkaliertX(420), Height = SkaliertX(22), Margin = new Padding(0, 0, 0, 10) };

            var leiste = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            _pauseKnopf = new Button { Text = "Pause", AutoSize = true };
            _pauseKnopf.Click += (s, e) => PauseUmschalten();
            _abbrechen = new Button { Text = "Abbrechen", AutoSize = true };
            // After completion this same button reads "Schließen". The FormClosing handler writes
            // the summary for an early close.
            _abbrechen.Click += (s, e) => { _timer.Stop(); Close(); };
            leiste.Controls.Add(_abbrechen);
            leiste.Controls.Add(_pauseKnopf);

            panel.Controls.Add(_text);
            panel.Controls.Add(_balken);
            panel.Controls.Add(leiste);
            Controls.Add(panel);

            _timer = new Timer { Interval = 200 };
            _timer.Tick += (s, e) => Schritt();
            // Counting starts only once the form is visible, so the user sees "Mails werden
            // gezählt …" while the table is read.
            Shown += (s, e) => Starten();
            FormClosing += (s, e) =>
            {
                _timer.Stop();
                // _fertig prevents a second summary when the form closes after completion. An
                // empty or failed count writes none.
                if (!_fertig && _kennungen.Count > 0) Zusammenfassung("abgebrochen");
            };
        }

        private void Starten()
        {
            try
            {
                // An empty filter selects all items, and olUserItems leaves out hidden items. The
                // default table columns include EntryID and MessageClass.
                var tabelle = _ordner.GetTable("", Outlook.OlTableContents.olUserItems);
                while (!tabelle.EndOfTable)
                {
                    var row = tabelle.GetNextRow();
                    string klasse = row["MessageClass"] as string ?? "";
                    string kennung = row["EntryID"] as string;
                    // StartsWith also accepts subclasses such as IPM.Note.SMIME. Rows without an
                    // EntryID are skipped.
                    if (kennung != null && klasse.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase))
                        _kennungen.Add(kennung);
                    ComFreigabe.Freigeben(row);
                }
                ComFreigabe.Freigeben(tabelle);
            }
            catch (Exception e)
            {
                Protokoll.Schreiben("FEHLER beim Zählen im Massenlauf: " + e.Message);
                // Without a complete count the run does not start; closing logs a partial count as
                // "abgebrochen".
                _text.Text = "Die Mails konnten nicht gezählt werden: " + e.Message;
                _pauseKnopf.Enabled = false;
                return;
            }

            // Maximum must not be 0. With an empty list the first tick ends the run at once,
            // because _index 0 is already ≥ 0.
            _balken.Maximum = Math.Max(1, _kennungen.Count);
            _text.Text = _kennungen.Count + " Mails im Ordner \"" + _ordner.Name + "\". Verarbeitung läuft …";
            Protokoll.Schreiben("Massenlauf gestartet: Ordner \"" + _ordner.Name + "\", " + _kennungen.Count + " Mails.");
            _timer.Start();
        }

        private void Schritt()
        {
            if (_pause) return;
            // Prevents a second tick from re-entering while a step is still running, for example
            // when Outlook pumps messages during a COM call.
            if (_laeuft) return;          // kein neuer Schritt, während einer noch läuft
            // The tick is skipped and retried 200 ms later instead of competing with another
            // decryption.
            if (MailEntschluessler.InArbeit) return;   // eine andere Verarbeitung läuft gerade
            _laeuft = true;
            try
            {
                // wenige Mails je Schritt, damit die Oberfläche bedienbar bleibt
                const int proSchritt = 3;
                var ns = _ordner.Session;
                for (int n = 0; n < proSchritt && _index < _kennungen.Count; n++)
                {
                    object roh = null;
                    try
                    {
                        // GetItemFromID can throw, for instance for an item deleted since
                        // counting. The exception is logged and _index still advances, so one bad
                        // item cannot stall the run.
                        roh = ns.GetItemFromID(_kennungen[_index]);
                        // Items that are not MailItems are passed over without being counted in
                        // any tally.
                        if (roh is Outlook.MailItem mail)
                            Zaehlen(MailEntschluessler.Verarbeite(mail));
                    }
                    catch (Exception e)
                    {
                        Protokoll.Schreiben("Hinweis: Mail im Massenlauf übersprungen: " + e.Message);
                    }
                    finally
                    {
                        ComFreigabe.Freigeben(roh);
                    }
                    _index++;
                }
                // Runs once per batch of up to three mails.
                ComFreigabe.Aufraeumen();
                _balken.Value = Math.Min(_index, _balken.Maximum);
                _text.Text = _index + " von " + _kennungen.Count + " Mails verarbeitet.";

                if (_index >= _kennungen.Count)
                {
                    _timer.Stop();
                    _text.Text = "Fertig: " + _kennungen.Count + " Mails im Ordner \"" + _ordner.Name + "\" verarbeitet.";
                    _pauseKnopf.Enabled = false;
                    _abbrechen.Text = "Schließen";
                    _fertig = true;
                    Zusammenfassung("fertig");
                    // Closes the form 2.5 seconds after completion. The Close goes through
                    // FormClosing, where _fertig suppresses a second summary.
                    var zu = new Timer { Interval = 2500 };
                    zu.Tick += (s, e) => { zu.Stop(); Close(); };
                    zu.Start();
                }
            }
            finally
            {
                _laeuft = false;
            }
        }

        private void Zaehlen(MailEntschluessler.Ergebnis ergebnis)
        {
            switch (ergebnis)
            {
                case MailEntschluessler.Ergebnis.Entschluesselt: _entschluesselt++; break;
                case MailEntschluessler.Ergebnis.SchonEntschluesselt: _schonFertig++; break;
                case MailEntschluessler.Ergebnis.KeinePgpMail: _keinePgp++; break;
                case MailEntschluessler.Ergebnis.KeinSchluessel: _keinSchluessel++; break;
                case MailEntschluessler.Ergebnis.Konflikt: _konflikt++; break;
                case MailEntschluessler.Ergebnis.Uebersprungen: _uebersprungen++; break;
                // Any result value not listed above is counted as an error.
                default: _fehler++; break;
            }
        }

        private void Zusammenfassung(string wie)
        {
            string ordnerName = "?";
            // Reading the folder name is wrapped because this also runs during closing. "?" is
            // logged if it fails.
            try { ordnerName = _ordner.Name; } catch { }
            // _index is the number of items attempted, so an early close logs, for example, "120
            // von 500".
            Protokoll.Schreiben("Massenlauf " + wie + ": Ordner \"" + ordnerName + "\", " + _index + " von "
                + _kennungen.Count + " Mails"
                + " – entschlüsselt: " + _entschluesselt
                + ", schon entschlüsselt: " + _schonFertig
                + ", nicht verschlüsselt: " + _keinePgp
                + ", kein passender Schlüssel: " + _keinSchluessel
                + ", Speicher-Konflikt: " + _konflikt
                + ", übersprungen (schon versucht): " + _uebersprungen
                + ", Fehler: " + _fehler + ".");
        }

        private void PauseUmschalten()
        {
            // The timer keeps running while paused. Schritt simply returns, and the next completed
            // step replaces the "(angehalten)" text.
            _pause = !_pause;
            _pauseKnopf.Text = _pause ? "Weiter" : "Pause";
            if (_pause) _text.Text += "  (angehalten)";
        }

        private int SkaliertX(int px) { using (Graphics g = CreateGraphics()) return (int)Math.Round(px * (g.DpiX / 96.0)); }
    }
}
