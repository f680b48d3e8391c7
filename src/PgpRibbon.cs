/*
 * Supplies Outlook's custom ribbon for the main explorer window and handles its buttons. The
 * ribbon XML and a button image come from embedded resources. The click handlers connect the other
 * parts: unlocking stores passphrases in Kennwoerter, the mail and folder buttons pass items to
 * MailEntschluessler or a bulk dialog, and the remaining buttons open Kleopatra, the settings, the
 * log in Notepad or the update check. Results reach the user through message boxes, and several
 * actions also write a line to Protokoll.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;

namespace ElveVo
{
    /// <summary>
    /// ComVisible because Office calls GetCustomUI and the button callbacks through COM; the ribbon
    /// XML refers to the public callbacks by name, so renaming one breaks that link.
    /// </summary>
    [ComVisible(true)]
    public class PgpRibbon : IRibbonExtensibility
    {
        // ---------------------------------------------------------------
        // Erweiterte Multifunktionsleiste anlegen
        // ---------------------------------------------------------------
        public string GetCustomUI(string ribbonID)
        {
            // Only the explorer ribbon gets custom XML; for any other ribbon ID, such as an
            // inspector window, null means no customization.
            if (ribbonID == "Microsoft.Outlook.Explorer")
                return Ressourcentext("ElveVo.PgpRibbon.xml");
            return null;
        }

        // ---------------------------------------------------------------
        // Schaltflächen
        // ---------------------------------------------------------------

        /// <summary>"Entsperren": Kennwörter für alle privaten Schlüssel abfragen und merken.</summary>
        public void BtnEntsperren_Click(IRibbonControl control)
        {
            // An empty list also comes back when gpg is missing, so the same hint appears in that
            // case.
            List<GeheimSchluessel> schluesselListe = GnuPg.GeheimeSchluessel();
            if (schluesselListe.Count == 0)
            {
                MessageBox.Show("Auf diesem Rechner sind keine privaten PGP-Schlüssel vorhanden.\n"
                                + "Bitte zuerst über die Schlüsselverwaltung einen Schlüssel einrichten.",
                                "ITS MailPGP", MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                return;
            }

            int erfasst = 0;
            foreach (GeheimSchluessel schluessel in schluesselListe)
            {
                // Keys whose main ID already has a stored passphrase are skipped, so pressing the
                // button again asks only for keys that are not yet unlocked.
                if (Kennwoerter.Vorhanden(schluessel.KeyId))
                    continue;
                // Shows one dialog per key; cancelling skips that key and leaves the count
                // unchanged.
                string kennwort = Kennwoerter.Abfragen(schluessel);
                if (kennwort != null)
                {
                    Kennwoerter.Merken(schluessel, kennwort);
                    erfasst++;
                }
            }

            Protokoll.Schreiben("Entsperren: Kennwörter für " + erfasst + " Schlüssel erfasst.");
            // Only when at least one passphrase was added is the session reset and, if the
            // monitoring object exists, a check pass started with true.
            if (erfasst > 0)
            {
                MailEntschluessler.SitzungZuruecksetzen();
                if (Globals.ThisAddIn.Ueberwachung != null)
                    Globals.ThisAddIn.Ueberwachung.Kontrolldurchlauf(true);
            }
        }

        /// <summary>"Mails entschlüsseln": die markierten Mails entschlüsseln.</summary>
        public void BtnMail_Click(IRibbonControl control)
        {
            // Mail items are collected first, and any COM error while reading the selection is
            // swallowed, so the user sees the "click a mail" hint instead of an exception.
            List<MailItem> mails = new List<MailItem>();
            try
            {
                Explorer fenster =
                    Globals.ThisAddIn.Application.ActiveExplorer();
                Selection markiert = (fenster != null) ? fenster.Selection : null;
                if (markiert != null)
                {
                    // Outlook's Selection collection is 1-based; items that are not a MailItem,
                    // such as meeting requests, are skipped.
                    for (int i = 1; i <= markiert.Count; i++)
                    {
                        MailItem m = markiert[i] as MailItem;
                        if (m != null)
                            mails.Add(m);
                    }
                }
            }
            catch { }

            if (mails.Count == 0)
            {
                MessageBox.Show("Bitte zuerst eine Mail anklicken.",
                                "ITS MailPGP", MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                return;
            }

            int entschluesselt = 0, schonEntschluesselt = 0, unverschluesselt = 0,
                gescheitert = 0;
            string letzterFehler = null;

            foreach (MailItem mail in mails)
            {
                // Each mail is processed with true as the second argument and its result is
                // counted; the failure cases overwrite letzterFehler, so only the last failure's
                // text is shown.
                MailEntschluessler.Ergebnis erg =
                    MailEntschluessler.Verarbeite(mail, true);
                switch (erg)
                {
                    case MailEntschluessler.Ergebnis.Entschluesselt:
                        entschluesselt++; break;
                    case MailEntschluessler.Ergebnis.SchonEntschluesselt:
                        schonEntschluesselt++; break;
                    case MailEntschluessler.Ergebnis.KeinePgpMail:
                        unverschluesselt++; break;
                    case MailEntschluessler.Ergebnis.Konflikt:
                        gescheitert++;
                        letzterFehler = "Die Mail wird gerade von Outlook oder einem anderen Benutzer bearbeitet. Bitte in einigen Sekunden noch einmal versuchen.";
                        break;
                    case MailEntschluessler.Ergebnis.Beschaeftigt:
                        gescheitert++;
                        letzterFehler = "ITS MailPGP arbeitet gerade an einer anderen Mail. Bitte gleich noch einmal versuchen.";
                        break;
                    // Any other result counts as failed and uses the decrypter's last error text,
                    // or a general message when there is none.
                    default:
                        gescheitert++;
                        letzterFehler = MailEntschluessler.LetzterFehler
                                        ?? "Entschlüsselung nicht möglich.";
                        break;
                }
            }

            string meldung;
            MessageBoxIcon symbol = MessageBoxIcon.Information;
            // A single mail gets one specific sentence; several mails get a count per outcome,
            // plus the last failure reason and a warning icon when any failed.
            if (mails.Count == 1)
            {
                if (entschluesselt == 1)
                    meldung = "Die Mail wurde entschlüsselt und lesbar gespeichert.";
                else if (schonEntschluesselt == 1)
                    meldung = "Diese Mail ist bereits entschlüsselt.";
                else if (unverschluesselt == 1)
                    meldung = "Diese Mail ist nicht verschlüsselt.";
                else
                {
                    meldung = "Die Mail konnte nicht entschlüsselt werden.\n\n"
                              + letzterFehler;
                    symbol = MessageBoxIcon.Warning;
                }
            }
            else
            {
                meldung = mails.Count + " Mails geprüft:\n\nEntschlüsselt: "
                          + entschluesselt + "\nBereits entschlüsselt: "
                          + schonEntschluesselt + "\nNicht verschlüsselt: "
                          + unverschluesselt + "\nNicht möglich: " + gescheitert;
                if (gescheitert > 0)
                {
                    meldung += "\n\nLetzter Grund: " + letzterFehler;
                    symbol = MessageBoxIcon.Warning;
                }
            }
            MessageBox.Show(meldung, "ITS MailPGP", MessageBoxButtons.OK, symbol);
        }

        /// <summary>"Ordner entschlüsseln": einen ganzen Ordner nachträglich durchsieben.</summary>
        public void BtnOrdner_Click(IRibbonControl control)
        {
            // PickFolder returns null when the user cancels, and the as cast also yields null for
            // a result that is not a Folder, so both cases simply return.
            Folder ordner =
                Globals.ThisAddIn.Application.Session.PickFolder()
                    as Folder;
            if (ordner == null)
                return;

            // The bulk dialog gets the folder and does the work itself; it is disposed once
            // closed.
            using (MassenlaufDialog dlg = new MassenlaufDialog(ordner))
            {
                dlg.ShowDialog();
            }
        }

        /// <summary>"Schlüssel": Kleopatra (Schlüsselverwaltung) öffnen.</summary>
        public void BtnSchluessel_Click(IRibbonControl control)
        {
            // Starts the first Kleopatra found, 32-bit install folder first, and logs it; if
            // neither exists, a warning is shown and logged.
            string[] orte = { @"C:\Program Files (x86)\Gpg4win\bin\kleopatra.exe",
                              @"C:\Program Files\Gpg4win\bin\kleopatra.exe" };
            foreach (string ort in orte)
            {
                if (System.IO.File.Exists(ort))
                {
                    System.Diagnostics.Process.Start(ort);
                    Protokoll.Schreiben("Schlüsselverwaltung (Kleopatra) geöffnet.");
                    return;
                }
            }
            MessageBox.Show("Die Schlüsselverwaltung (Kleopatra) wurde nicht gefunden.\n"
                            + "Bitte prüfen, ob Gpg4win installiert ist.",
                            "ITS MailPGP", MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
            Protokoll.Schreiben("FEHLER: Kleopatra nicht gefunden.");
        }

        /// <summary>"Einstellungen": Einstellungsdialog öffnen.</summary>
        public void BtnEinstellungen_Click(IRibbonControl control)
        {
            using (EinstellungenDialog dlg = new EinstellungenDialog())
            {
                dlg.ShowDialog();
            }
        }

        /// <summary>"Protokoll": Protokolldatei öffnen.</summary>
        public void BtnProtokoll_Click(IRibbonControl control)
        {
            // The path is put in quotes so that a profile folder containing spaces reaches Notepad
            // as one argument.
            if (System.IO.File.Exists(Protokoll.Dateipfad))
                System.Diagnostics.Process.Start("notepad.exe", "\"" + Protokoll.Dateipfad + "\"");
            else
                MessageBox.Show("Es gibt noch keine Protokolldatei.",
                                "ITS MailPGP", MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
        }

        /// <summary>"Nach Updates suchen": neueste Version holen und installieren.</summary>
        public void BtnUpdate_Click(IRibbonControl control)
        {
            // The result carries an error text, a flag for a newer version, and the new version
            // with its installer URL; the error is checked first.
            UpdateInfo info = Update.Pruefen();
            if (info.Fehler != null)
            {
                MessageBox.Show(info.Fehler, "ITS MailPGP – Update",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!info.Verfuegbar)
            {
                // ToString(3) shows only the first three parts of the version number.
                MessageBox.Show("Sie haben bereits die neueste Version ("
                                + Update.EigeneVersion.ToString(3) + ").",
                                "ITS MailPGP – Update",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Nothing is downloaded unless the user answers Yes.
            if (MessageBox.Show("Eine neuere Version ist verfügbar ("
                                + info.NeueVersion.ToString(3) + ").\n\n"
                                + "Für das Update wird Outlook geschlossen. "
                                + "Jetzt herunterladen und installieren?",
                                "ITS MailPGP – Update",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes)
                return;

            // A non-null return is an error text to show; null leaves nothing to report here.
            string fehler = Update.HerunterladenUndStarten(info.InstallerUrl);
            if (fehler != null)
                MessageBox.Show(fehler, "ITS MailPGP – Update",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // ---------------------------------------------------------------
        // Schaltflächenbilder (geben System.Drawing.Bitmap zurück)
        // ---------------------------------------------------------------
        public Bitmap SchlossOffen_Bild(IRibbonControl control)
        {
            // The bitmap is copied before the stream closes, because a Bitmap built from a stream
            // needs that stream for its whole life, while the copy does not.
            using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("ElveVo.SchlossOffen.png"))
            using (Bitmap rohbild = new Bitmap(stream))
                return new Bitmap(rohbild);
        }

        // ---------------------------------------------------------------
        // Hilfsroutinen
        // ---------------------------------------------------------------
        private static string Ressourcentext(string name)
        {
            // Reads an embedded resource as text; the name must match the manifest resource name,
            // or the stream is null and the StreamReader constructor throws.
            using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(name))
            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
