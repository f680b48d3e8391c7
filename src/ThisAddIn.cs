using System;
using System.Collections.Generic;
using System.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;
using Office = Microsoft.Office.Core;

namespace ElveVo
{
    public partial class ThisAddIn
    {
        // Diagnose-Protokoll früh einschalten – BEVOR irgendwas anderes läuft.
        static ThisAddIn()
        {
            // A static constructor runs before the first instance is built or any member is used,
            // so logging is already on for everything that follows, including the generated
            // initialization.
            Startdiagnose.Aktivieren();
        }

        // Protokollzeilen für die Diagnose – Benutzer, GnuPG-Pfad, private Schlüssel,
        // geladene Regeln, Zuständigkeitsdatei und Schlüssel für gesendete Mails.
        private void StartUebersichtSchreiben()
        {
            // Every step sits in one try, so a failure stops the remaining lines of the summary
            // but never stops the add-in from starting.
            try
            {
                Protokoll.Schreiben("Benutzer: " + Environment.UserName
                                     + " auf " + Environment.MachineName);

                // GnuPG-Pfad und Version melden.
                string gpgPfad = GnuPg.GpgPfad;
                // A null path means no gpg.exe was found, so version and key queries are skipped.
                if (gpgPfad == null)
                {
                    Protokoll.Schreiben("GnuPG: NICHT GEFUNDEN (weder unter Program Files (x86) noch unter Program Files)");
                }
                else
                {
                    string version = GnuPg.Version();
                    Protokoll.Schreiben("GnuPG: " + gpgPfad
                                         + (version != null ? " (Version " + version + ")"
                                                            : " (Version nicht ermittelbar)"));
                    // Alle weiteren gefundenen gpg.exe – falls doch zwei liegen.
                    foreach (string p in GnuPg.AlleGpgPfade())
                    {
                        // Paths are compared case-insensitively as on Windows, so the active
                        // gpg.exe is not reported a second time.
                        if (!string.Equals(p, gpgPfad, StringComparison.OrdinalIgnoreCase))
                            Protokoll.Schreiben("Weitere gpg.exe gefunden: " + p);
                    }

                    // Anzahl der privaten Schlüssel, dazu ihre Key-IDs.
                    var geheime = GnuPg.GeheimeSchluessel();
                    var keyIds = new List<string>();
                    foreach (var s in geheime) keyIds.Add(s.KeyId);
                    Protokoll.Schreiben("Private Schlüssel: " + geheime.Count
                                         + (keyIds.Count > 0
                                               ? " (" + string.Join(", ", keyIds) + ")"
                                               : ""));
                }

                Einstellungen e = Einstellungen.Aktuell;
                // An empty or whitespace path is shown as "(keine)" rather than as a blank.
                string pfadText = string.IsNullOrWhiteSpace(e.ZentralerRegelPfad)
                                      ? "(keine)"
                                      : e.ZentralerRegelPfad;
                var regeln = e.AlleRegeln();
                Protokoll.Schreiben("Regeldatei: " + pfadText
                                     + " – Regeln insgesamt: " + regeln.Count
                                     + " (davon lokal " + e.LokaleRegeln.Count + ")");

                Protokoll.Schreiben("Zuständigkeitsdatei: "
                                     + (string.IsNullOrWhiteSpace(e.ZustaendigkeitPfad)
                                            ? "(keine)" : e.ZustaendigkeitPfad));

                // Schlüssel für gesendete Mails – ohne Eintrag gilt die eigene Absender-Adresse.
                string gesendet = e.GesendetSchluessel;
                Protokoll.Schreiben("Schlüssel für gesendete Mails: "
                                     + (string.IsNullOrWhiteSpace(gesendet)
                                            ? "automatisch (eigene Absender-Adresse)"
                                            : gesendet));

            }
            catch (Exception ex)
            {
                // Kein Absturz nur wegen der Startübersicht.
                Protokoll.Schreiben("Hinweis: Startübersicht unvollständig: " + ex.Message);
            }
        }

        // Eigene Mail-Adresse ermitteln – bei Exchange die primäre SMTP-Adresse,
        // sonst die Adresse des Eintrags oder die SMTP-Adresse eines Kontos.
        private string MeineAdresse()
        {
            try
            {
                Outlook.AddressEntry entry = Application.Session.CurrentUser.AddressEntry;
                if (entry != null)
                {
                    // Exchange-Typ: die primäre SMTP-Adresse aus dem Exchange-Benutzer
                    if (entry.Type == "EX")
                    {
                        Outlook.ExchangeUser exUser = entry.GetExchangeUser();
                        if (exUser != null && !string.IsNullOrEmpty(exUser.PrimarySmtpAddress))
                        {
                            return exUser.PrimarySmtpAddress;
                        }
                    }
                    // The "@" check rejects addresses that are not SMTP addresses; such entries
                    // fall through to the accounts.
                    if (!string.IsNullOrEmpty(entry.Address) && entry.Address.Contains("@"))
                    {
                        return entry.Address;
                    }
                }

                // Angemeldetes Konto – hier steht im Zweifel die SMTP-Adresse
                foreach (Outlook.Account konto in Application.Session.Accounts)
                {
                    if (!string.IsNullOrEmpty(konto.SmtpAddress))
                    {
                        return konto.SmtpAddress;
                    }
                }
            }
            catch
            {
                // Egal – bei Problemen zurück auf den Windows-Benutzernamen
            }
            // Reached on any failure or when nothing usable was found, so callers always get a
            // non-null string, though it may not be a mail address.
            return Environment.UserName;
        }

        // Wird beim Senden aufgerufen, BEVOR das Mail-Element wirklich versendet wird.
        // cancel=true stoppt das Versenden durch Outlook.
        private void Application_ItemSend(object item, ref bool cancel)
        {
            // Any item that is not a MailItem, such as a meeting request, passes through untouched
            // and Outlook sends it as usual.
            Outlook.MailItem mail = item as Outlook.MailItem;
            if (mail == null)
            {
                return;   // z.B. Besprechungsanfrage oder Termin – nichts zu tun
            }

            bool abbrechen;
            // The out flag is the only way the handler learns the mail was taken over; when set,
            // Outlook's own send is cancelled so the mail does not leave twice, once handled and
            // once as typed.
            MailVerschluessler.VorDemSenden(mail, out abbrechen);
            if (abbrechen)
            {
                // Die Mail wird NICHT von Outlook selbst losgeschickt.
                cancel = true;
            }
        }

        /// <summary>Die Postfachüberwachung; null, solange sie nicht läuft (z.B. ohne gültige Lizenz).</summary>
        internal PostfachUeberwachung Ueberwachung { get; private set; }

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            Protokoll.AlteEintraegeLoeschen(30);
            Zustaendigkeit.MeineAdresse = MeineAdresse();
            StartUebersichtSchreiben();

            // Ohne gültige Lizenz bleiben Sende-Verschlüsselung und Überwachung aus.
            Lizenz.Pruefen(Zustaendigkeit.MeineAdresse);
            if (!Lizenz.Aktiv)
            {
                System.Windows.Forms.MessageBox.Show(Lizenz.Meldung, "ITS MailPGP",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            Application.ItemSend += Application_ItemSend;
            Ueberwachung = new PostfachUeberwachung();
            Ueberwachung.Starten(Application);
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            if (Ueberwachung != null) Ueberwachung.Beenden();
        }

        #region VSTO generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        #endregion
    }
}
