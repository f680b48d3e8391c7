/*
 * Turns an outgoing Outlook mail into a PGP/MIME-encrypted message during the send event when the
 * rules require it. VorDemSenden collects the recipients' SMTP addresses, asks Einstellungen
 * whether any of them needs encryption and which key each one gets, and checks every key with
 * GnuPg before the mail is touched. It then rebuilds the mail's body and attachments as a MimeKit
 * message, and GnuPg encrypts those bytes. The armored result is wrapped in a multipart/encrypted
 * envelope and replaces all of the mail's content as a single attachment with a custom message
 * class. A thrown exception, a failed encryption or a declined prompt sets the cancel flag instead
 * of sending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MimeKit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace ElveVo
{
    /// <summary>
    /// Verschlüsselung vor dem Senden (PGP/MIME, OpenPGP).
    ///
    /// Die verschlüsselte Nachricht wird als MIME-Anhang mit eigener Nachrichtenklasse
    /// in die ausgehende Mail gelegt.
    /// </summary>
    internal static class MailVerschluessler
    {
        /// <summary>
        /// Assigned as the MessageClass as the very last step of InVerschluesselteMailUmbauen.
        /// </summary>
        internal const string NachrichtenKlasse = "IPM.Note.InfoPathForm.ElveVo.SMIME.MultipartSigned";
        internal const string MimeAnhangName = "ElveVo_MIME.mime";
        /// <summary>
        /// Read from a recipient's address entry in SmtpAdresse when no Exchange primary address is
        /// available.
        /// </summary>
        private const string SmtpEigenschaft = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
        /// <summary>
        /// Both attachment properties are set on the single MIME attachment right after it is
        /// added.
        /// </summary>
        private const string PrAttachTag = "http://schemas.microsoft.com/mapi/proptag/0x370A0102";
        private const string PrAttachMimeTag = "http://schemas.microsoft.com/mapi/proptag/0x370E001F";

        // OID für PR_ATTACH_TAG des MIME-Anhangs
        private static readonly byte[] OidMimeTag = new byte[] { 42, 134, 72, 134, 247, 20, 3, 10, 4 };

        // Textkörper, HTML-Körper und RTF-Körper der Mail
        private static readonly string[] KoerperEigenschaften = new string[]
        {
            "http://schemas.microsoft.com/mapi/proptag/0x1000001F",
            "http://schemas.microsoft.com/mapi/proptag/0x10130102",
            "http://schemas.microsoft.com/mapi/proptag/0x10090102"
        };

        /// <summary>
        /// Wird im Outlook-BeforeItemSend aufgerufen. Setzt "abbrechen" auf true,
        /// wenn das Senden abgebrochen werden soll.
        /// </summary>
        internal static void VorDemSenden(Outlook.MailItem mail, out bool abbrechen)
        {
            // The default is to send; only the paths below set this to true.
            abbrechen = false;
            try
            {
                // No resolvable address at all means the mail is sent unchanged.
                List<string> adressen = EmpfaengerAdressen(mail);
                if (adressen.Count == 0) { return; }

                Einstellungen einstellung = Einstellungen.Aktuell;
                // Any stops at the first recipient whose rules require encryption.
                bool irgendeinerVerschluesseln = adressen.Any(adresse => einstellung.MussVerschluesseln(adresse));
                if (!irgendeinerVerschluesseln) { return; }

                // Schlüssel je Empfänger ermitteln (Regelsatz kann andere Schlüssel liefern)
                var empfaengerSchluessel = new List<string>();
                // Holds display lines for recipients whose key GnuPg does not have; these lines
                // fill the warning prompt.
                var ohneSchluessel = new List<string>();
                // Once any recipient needs encryption, every recipient is resolved and checked,
                // including those whose own rule says no, because a single encrypted copy goes to
                // all of them.
                foreach (string adresse in adressen)
                {
                    string schluessel = einstellung.SchluesselFuer(adresse);
                    // With no rule key, SchluesselFuer returns the address itself, so this is
                    // true. A rule mapping the address to another key makes it false, and that key
                    // is logged and shown in the prompt.
                    bool naturschluessel = string.Equals(schluessel, adresse, System.StringComparison.OrdinalIgnoreCase);
                    if (!GnuPg.OeffentlicherSchluesselVorhanden(schluessel))
                    {
                        ohneSchluessel.Add(naturschluessel ? adresse : adresse + "  (Schlüssel laut Regel: " + schluessel + ")");
                    }
                    else if (!empfaengerSchluessel.Contains(schluessel, StringComparer.OrdinalIgnoreCase))
                    {
                        empfaengerSchluessel.Add(schluessel);
                    }
                    if (!naturschluessel)
                    {
                        Protokoll.Schreiben("Empfänger " + adresse + " wird mit Schlüssel " + schluessel + " verschlüsselt (Regel).");
                    }
                }

                // The mail has not been modified yet, so both answers leave its content intact.
                if (ohneSchluessel.Count > 0)
                {
                    string meldung = "Für folgende Empfänger ist kein Schlüssel vorhanden:\n\n"
                        + string.Join("\n", ohneSchluessel)
                        + "\n\nDie Nachricht kann an diese Empfänger NICHT verschlüsselt werden.\n"
                        + "Trotzdem UNVERSCHLÜSSELT senden?";
                    // Button2 makes No the default, so pressing Enter cancels the send.
                    DialogResult frage = MessageBox.Show(meldung, "ITS MailPGP",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    // Yes sends the original mail unencrypted to every recipient, including those
                    // whose keys were found.
                    if (frage == DialogResult.Yes)
                    {
                        Protokoll.Schreiben("Unverschlüsselt gesendet (Benutzer bestätigt), fehlende Schlüssel: " + string.Join(", ", ohneSchluessel));
                        return;
                    }
                    abbrechen = true;
                    return;
                }

                var schluesselliste = new List<string>(empfaengerSchluessel);
                // eigener Schlüssel/Adresse (falls konfiguriert und vorhanden), sonst Absenderadresse
                string eigener = (Einstellungen.Aktuell.GesendetSchluessel ?? "").Trim();
                if (eigener == "") { eigener = EigeneAdresse(mail); }
                // The own key is added only if GnuPg has it and it is not already listed; a
                // missing own key does not block the send.
                if (!string.IsNullOrEmpty(eigener) && GnuPg.OeffentlicherSchluesselVorhanden(eigener)
                    && !schluesselliste.Contains(eigener, StringComparer.OrdinalIgnoreCase))
                {
                    schluesselliste.Add(eigener);
                }

                // Built before anything is changed; an unreadable attachment throws here, and the
                // outer catch then cancels the send.
                byte[] klartextMime = MimeAusMailBauen(mail);
                List<string> fehler;
                byte[] verschluesselt = GnuPg.Verschluesseln(klartextMime, schluesselliste, out fehler);

                // A null result means GnuPg failed, and the mail is still unmodified when the send
                // is cancelled.
                if (verschluesselt == null)
                {
                    MessageBox.Show("Die Verschlüsselung ist fehlgeschlagen. Die Nachricht wurde NICHT gesendet.",
                        "ITS MailPGP", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    abbrechen = true;
                    return;
                }

                // The mail is rewritten only after encryption succeeded; afterwards the
                // send-folder watch is started, and any error from it is ignored.
                InVerschluesselteMailUmbauen(mail, verschluesselt);
                Protokoll.Schreiben("Verschlüsselt gesendet an: " + string.Join(", ", adressen));

                // gerade verschluesselt rausgegangen -> auf die Antwort achten
                try { Globals.ThisAddIn.Ueberwachung?.NachVersandPruefen(); }
                catch { }
            }
            catch (Exception ex)
            {
                // Any exception is logged and shown to the user, and the send is cancelled.
                Protokoll.Schreiben("FEHLER beim Verschlüsseln vor dem Senden: " + ex.Message);
                MessageBox.Show("Beim Verschlüsseln ist ein Fehler aufgetreten. Die Nachricht wurde NICHT gesendet.\n\n" + ex.Message,
                    "ITS MailPGP", MessageBoxButtons.OK, MessageBoxIcon.Error);
                abbrechen = true;
            }
        }

        // Alle Empfängeradressen (SMTP), ohne Doppelte.
        private static List<string> EmpfaengerAdressen(Outlook.MailItem mail)
        {
            // Addresses are kept in order of first appearance; the duplicate check uses ordinal,
            // case-sensitive string comparison.
            var ergebnis = new List<string>();
            foreach (Outlook.Recipient empfaenger in mail.Recipients)
            {
                string adresse = SmtpAdresse(empfaenger);
                // Recipients without a resolvable address are left out here and therefore out of
                // every check that follows.
                if (!string.IsNullOrEmpty(adresse) && !ergebnis.Contains(adresse))
                {
                    ergebnis.Add(adresse);
                }
            }
            return ergebnis;
        }

        // SMTP-Adresse eines Empfängers: Exchange-Benutzer über PrimarySmtpAddress,
        // sonst über die MAPI-Eigenschaft, zuletzt die angezeigte Adresse.
        private static string SmtpAdresse(Outlook.Recipient empfaenger)
        {
            try
            {
                // Any COM error in this lookup is swallowed and falls through to the displayed
                // address.
                Outlook.AddressEntry eintrag = empfaenger.AddressEntry;
                if (eintrag != null)
                {
                    // GetExchangeUser is tried only for Exchange user entries, local or remote.
                    if (eintrag.AddressEntryUserType == Outlook.OlAddressEntryUserType.olExchangeUserAddressEntry
                        || eintrag.AddressEntryUserType == Outlook.OlAddressEntryUserType.olExchangeRemoteUserAddressEntry)
                    {
                        Outlook.ExchangeUser benutzer = eintrag.GetExchangeUser();
                        if (benutzer != null && !string.IsNullOrEmpty(benutzer.PrimarySmtpAddress))
                        {
                            return benutzer.PrimarySmtpAddress;
                        }
                    }
                    try
                    {
                        object smtp = eintrag.PropertyAccessor.GetProperty(SmtpEigenschaft);
                        // The property value is accepted only if it is a string that contains "@".
                        if (smtp is string text && text.Contains("@")) { return text; }
                    }
                    catch { }
                }
            }
            catch { }
            // A null Address is treated as empty; the address is returned only if it contains "@",
            // otherwise the result is null.
            string adresse = empfaenger.Address ?? "";
            return adresse.Contains("@") ? empfaenger.Address : null;
        }

        // Absenderadresse: Konto der Mail, sonst der angemeldete Benutzer.
        private static string EigeneAdresse(Outlook.MailItem mail)
        {
            try
            {
                Outlook.Account konto = null;
                // Reading SendUsingAccount can throw; that case is treated the same as having no
                // account.
                try { konto = mail.SendUsingAccount; } catch { }
                if (konto != null && !string.IsNullOrEmpty(konto.SmtpAddress)) { return konto.SmtpAddress; }
                // If this also fails, the method returns null and the caller adds no own key.
                return mail.Application.Session.CurrentUser.Address;
            }
            catch
            {
                return null;
            }
        }

        // Klartext-MIME aus Körper und Anhängen der Mail. Anhänge laufen über
        // temporäre Dateien, die danach wieder gelöscht werden.
        private static byte[] MimeAusMailBauen(Outlook.MailItem mail)
        {
            var nachricht = new MimeMessage();
            var koerper = new BodyBuilder();
            // HTML is used only for HTML-format mails with a non-empty HTMLBody; every other mail,
            // RTF included, goes in as its plain-text Body.
            if (mail.BodyFormat == Outlook.OlBodyFormat.olFormatHTML && !string.IsNullOrEmpty(mail.HTMLBody))
            {
                koerper.HtmlBody = mail.HTMLBody;
            }
            else
            {
                koerper.TextBody = mail.Body ?? "";
            }

            // A path is recorded only after SaveAsFile succeeded.
            var tempDateien = new List<string>();
            try
            {
                // Outlook collections are indexed from 1.
                for (int i = 1; i <= mail.Attachments.Count; i++)
                {
                    Outlook.Attachment anhang = mail.Attachments[i];
                    // Each attachment gets a fresh GUID name, so attachments with the same
                    // FileName cannot overwrite each other on disk; FileName is used only as the
                    // MIME name.
                    string pfad = Path.Combine(Path.GetTempPath(), "ElveVo_send_" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        anhang.SaveAsFile(pfad);
                        tempDateien.Add(pfad);
                        koerper.Attachments.Add(anhang.FileName, File.ReadAllBytes(pfad));
                    }
                    catch (Exception ex)
                    {
                        // An attachment that cannot be read stops the encryption; VorDemSenden then
                        // tells the user and blocks the send, so the mail never goes out without it.
                        Protokoll.Schreiben("Hinweis: Anhang \"" + anhang.FileName + "\" nicht lesbar: " + ex.Message);
                        throw;
                    }
                }

                // Only the body is set on the MimeMessage; no address or subject headers are added
                // here.
                nachricht.Body = koerper.ToMessageBody();
                using (var puffer = new MemoryStream())
                {
                    nachricht.WriteTo(puffer);
                    return puffer.ToArray();
                }
            }
            finally
            {
                // Runs on success and on failure; a temp file that cannot be deleted is ignored.
                foreach (string pfad in tempDateien)
                {
                    try { File.Delete(pfad); } catch { }
                }
            }
        }

        // PGP/MIME-Hülle (RFC 3156) um den verschlüsselten, ASCII-armierten Block.
        private static byte[] PgpMimeBauen(byte[] verschluesselt)
        {
            // A fresh GUID gives every message its own boundary string.
            string grenze = "----ElveVo-" + Guid.NewGuid().ToString("N");
            // Line endings are normalised in two steps so mixed input ends up as CRLF without
            // doubling: "a\r\nb\nc" becomes "a\nb\nc" and then "a\r\nb\r\nc". TrimEnd removes the
            // trailing newline, which is added back below.
            string block = Encoding.ASCII.GetString(verschluesselt)
                .Replace("\r\n", "\n").Replace("\n", "\r\n").TrimEnd();

            var text = new StringBuilder();
            text.Append("MIME-Version: 1.0\r\n");
            text.Append("Content-Type: multipart/encrypted;\r\n");
            text.Append("\tprotocol=\"application/pgp-encrypted\";\r\n");
            text.Append("\tboundary=\"").Append(grenze).Append("\"\r\n");
            text.Append("\r\n");
            // Preamble text, which MIME readers ignore.
            text.Append("This is an OpenPGP/MIME encrypted message (RFC 4880 and 3156)\r\n");

            // The first part is the version identification that RFC 3156 requires, with the body
            // "Version: 1".
            text.Append("--").Append(grenze).Append("\r\n");
            text.Append("Content-Type: application/pgp-encrypted\r\n");
            text.Append("Content-Description: PGP/MIME version identification\r\n");
            text.Append("\r\n");
            text.Append("Version: 1\r\n");
            text.Append("\r\n");

            // The second part carries the armored ciphertext.
            text.Append("--").Append(grenze).Append("\r\n");
            text.Append("Content-Type: application/octet-stream; name=\"encrypted.asc\"\r\n");
            text.Append("Content-Description: OpenPGP encrypted message\r\n");
            text.Append("Content-Disposition: inline; filename=\"encrypted.asc\"\r\n");
            text.Append("\r\n");
            text.Append(block).Append("\r\n");
            text.Append("\r\n");

            // The closing delimiter ends with "--".
            text.Append("--").Append(grenze).Append("--\r\n");
            return Encoding.ASCII.GetBytes(text.ToString());
        }

        // Mail leeren (Anhänge und Körper) und die PGP/MIME-Nachricht als einzigen
        // Anhang mit eigener Nachrichtenklasse einsetzen.
        private static void InVerschluesselteMailUmbauen(Outlook.MailItem mail, byte[] verschluesselt)
        {
            // Deletion runs backwards because removing an attachment shifts later ones down. With
            // 3 attachments, deleting index 1 first would move the second one to index 1, and it
            // would then be skipped.
            for (int i = mail.Attachments.Count; i >= 1; i--)
            {
                mail.Attachments[i].Delete();
            }
            // The mail is switched to plain text and emptied, and the loop below removes any
            // remaining body properties.
            mail.BodyFormat = Outlook.OlBodyFormat.olFormatPlain;
            mail.Body = "";

            foreach (string eigenschaft in KoerperEigenschaften)
            {
                try
                {
                    Outlook.PropertyAccessor zugriff = mail.PropertyAccessor;
                    // DeleteProperties takes the property names as an array boxed in an object and
                    // passed by ref.
                    object namen = new object[] { eigenschaft };
                    zugriff.DeleteProperties(ref namen);
                }
                catch { }
            }

            // Attachments.Add needs a file path, so the envelope is written to a uniquely named
            // temp file first.
            string pfad = Path.Combine(Path.GetTempPath(), "ElveVo_" + Guid.NewGuid().ToString("N") + ".mime");
            File.WriteAllBytes(pfad, PgpMimeBauen(verschluesselt));
            try
            {
                // olByValue stores the file's content in the mail, so the temp file can be deleted
                // afterwards; MimeAnhangName becomes the attachment's display name.
                Outlook.Attachment anhang = mail.Attachments.Add(pfad, Outlook.OlAttachmentType.olByValue, Type.Missing, MimeAnhangName);
                anhang.PropertyAccessor.SetProperty(PrAttachTag, OidMimeTag);
                anhang.PropertyAccessor.SetProperty(PrAttachMimeTag, "multipart/signed");
            }
            finally
            {
                // The temp file is deleted even if Add or SetProperty throws; a failed delete is
                // ignored.
                try { File.Delete(pfad); } catch { }
            }

            // Set last, after the body has been cleared and the single attachment is in place.
            mail.MessageClass = NachrichtenKlasse;
        }
    }
}
