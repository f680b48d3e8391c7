/*
 * Finds a PGP-encrypted message in an Outlook mail item, decrypts it and rewrites the item so that
 * it shows the plaintext under a banner. Verarbeite drives the whole path: marker and
 * session-cache checks, a search for ciphertext in attachments and then the body, decryption with
 * remembered or prompted passwords, and a new body built from a decrypted MIME tree or plain text.
 * It then optionally attaches the ciphertext as a backup, removes the encrypted attachments,
 * re-reads the item to detect another Outlook instance that finished first, stamps the marker and
 * saves. Failures mark the item with an error category, while conflicts discard the unsaved
 * changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using MimeKit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace ElveVo
{
    /// <summary>
    /// Erkennt PGP-Mails, entschlüsselt sie und ersetzt den Textkörper durch den Klartext.
    /// </summary>
    internal static class MailEntschluessler
    {
        /// <summary>Benutzerfeld am Element. Wert beginnt mit "entschluesselt" bei Erfolg, sonst "fehler: ...".</summary>
        internal const string MarkierungsFeld = "ElveVo";

        /// <summary>Kategorie für mails mit festgestelltem Fehler</summary>
        internal const string FehlerKategorie = "PGP: Fehler";

        /// <summary>
        /// Both markers are plain ASCII, so they can be searched for in bytes decoded with
        /// Encoding.ASCII. The begin marker is 27 characters and the end marker 25.
        /// </summary>
        private const string PgpAnfang = "-----BEGIN PGP MESSAGE-----";
        private const string PgpEnde = "-----END PGP MESSAGE-----";

        /// <summary>
        /// Per-thread busy flag. A call that arrives while the same thread is already inside
        /// Verarbeite returns Beschaeftigt instead of working on a half-changed item.
        /// </summary>
        [ThreadStatic] private static bool _inArbeit;
        /// <summary>
        /// Set on the first lookup, so the category check runs at most once per process, whether it
        /// succeeded or not.
        /// </summary>
        private static bool _kategorieGeprueft;

        /// <summary>
        /// Banner ueber dem Mail-Inhalt; der Text unterscheidet gesendete und empfangene Mails.
        /// </summary>
        private static string Banner(bool gesendet)
        {
            // The sent flag comes from IstGesendet, which compares the item's folder with the
            // store's Sent Items folder.
            string text = gesendet
                ? "Diese Nachricht wurde verschlüsselt gesendet."
                : "Diese Nachricht war PGP-verschlüsselt und wurde von ITS MailPGP entschlüsselt.";
            return "<div style=\"background:#d6ebfb; color:#0b4a75; font-family:Segoe UI,Arial,sans-serif; font-size:11pt; padding:8px 12px; margin:0 0 10px 0; border-radius:4px; border:1px solid #9fcbe8;\">"
                + text + "</div>";
        }

        internal static bool InArbeit => _inArbeit;

        /// <summary>Letzter Fehlertext, für die Statuszeile bei Handaufrufen.</summary>
        internal static string LetzterFehler { get; private set; }

        /// <summary>
        /// Leert die Liste der in dieser Sitzung übersprungenen Mails, damit sie noch einmal versucht werden.
        /// </summary>
        internal static void SitzungZuruecksetzen()
        {
            // Only this set is cleared; mails remembered as containing no PGP stay in _keinPgp.
            _sitzungUebersprungen.Clear();
        }

        /// <summary>Mails, die hier übersprungen wurden; sie werden nicht noch einmal angeschaut.</summary>
        private static readonly HashSet<string> _sitzungUebersprungen = new HashSet<string>();

        /// <summary>Mails, die nachweislich kein PGP enthalten, nicht jedes Mal von neuem angeschaut.</summary>
        private static readonly HashSet<string> _keinPgp = new HashSet<string>();

        /// <summary>
        /// Ergebnis values are returned by Verarbeite.
        /// </summary>
        internal enum Ergebnis
        {
            KeinePgpMail,
            SchonEntschluesselt,
            Entschluesselt,
            /// <summary>Kein passender privater Schlüssel hier; Mail wird in Ruhe gelassen.</summary>
            KeinSchluessel,
            /// <summary>Schlüssel da, aber Entschlüsselung schlug fehl; Mail ist markiert.</summary>
            Fehler,
            /// <summary>Eine andere Outlook-Instanz hat dasselbe Mail schneller fertig gemacht</summary>
            Konflikt,
            /// <summary>Mail schon in dieser Sitzung als schwierig erkannt</summary>
            Uebersprungen,
            /// <summary>Eine zweite Untersuchung lief noch; das Mail wird beim nächsten Mal wieder geholt</summary>
            Beschaeftigt,
        }

        /// <summary>Untersucht ein Mail. Verändert das Mail, wenn PGP gefunden und entschlüsselt wurde.</summary>
        internal static Ergebnis Verarbeite(Outlook.MailItem mail)
        {
            return Verarbeite(mail, false);
        }

        /// <summary>Untersucht ein Mail. Verändert das Mail, wenn PGP gefunden und entschlüsselt wurde.</summary>
        internal static Ergebnis Verarbeite(Outlook.MailItem mail, bool vonHand)
        {
            // The guard is set before the try block and reset in finally, so every return path
            // below releases it.
            if (_inArbeit) return Ergebnis.Beschaeftigt;
            _inArbeit = true;
            LetzterFehler = null;
            string kennung = null;
            try
            {
                // A null item counts as a non-PGP mail, not as an error.
                if (mail == null) return Ergebnis.KeinePgpMail;

                // Without an EntryID the item cannot be looked up in the skip sets or re-read
                // later, so those steps are left out.
                try { kennung = mail.EntryID; } catch { }
                // A manual call bypasses both skip sets, so a mail that failed or had no key
                // earlier is tried again.
                if (!vonHand && kennung != null)
                {
                    if (_sitzungUebersprungen.Contains(kennung) || _keinPgp.Contains(kennung))
                        return Ergebnis.Uebersprungen;
                }

                // An item whose marker starts with "entschluesselt" is returned before any
                // attachment is read.
                if (SchonVerarbeitet(mail))
                    return Ergebnis.SchonEntschluesselt;

                bool istMimeAnhang;
                int anhangNummer;
                // istMimeAnhang and anhangNummer are set only when the data came from an
                // attachment; for ciphertext taken from the body they stay false and 0.
                byte[] verschluesselt = VerschluesselteDatenFinden(mail, out istMimeAnhang, out anhangNummer);
                if (verschluesselt == null)
                {
                    // The backup attachment is added only after a successful decryption and is
                    // itself ignored by the search. If it is present while no ciphertext is left,
                    // the mail was already converted, so the copy is discarded and reported as a
                    // conflict.
                    if (HatSicherungsAnhang(mail))
                    {
                        Verwerfen(mail);
                        return Ergebnis.Konflikt;
                    }
                    // Remembering the ID stops later automatic calls from searching this mail's
                    // attachments and body again.
                    if (kennung != null) _keinPgp.Add(kennung);
                    return Ergebnis.KeinePgpMail;
                }

                Protokoll.Schreiben("Verschlüsselte Mail erkannt: \"" + mail.Subject + "\"");
                string fehlertext;
                bool keinSchluessel;
                byte[] klartext = EntschluesselnMitKennwortabfrage(verschluesselt, out fehlertext, out keinSchluessel);
                if (klartext == null)
                {
                    LetzterFehler = fehlertext;
                    // Both failure kinds put the mail on the session skip list, so automatic calls
                    // do not prompt for it again until SitzungZuruecksetzen or a manual call.
                    if (kennung != null) _sitzungUebersprungen.Add(kennung);
                    // With no matching key the mail is left unmarked and unsaved, since another
                    // machine may hold the key.
                    if (keinSchluessel)
                    {
                        Protokoll.Schreiben("Übersprungen (kein passender Schlüssel hier): \"" + mail.Subject + "\" – " + fehlertext);
                        return Ergebnis.KeinSchluessel;
                    }
                    FehlerMarkieren(mail, fehlertext);
                    return Ergebnis.Fehler;
                }

                string banner = Banner(IstGesendet(mail));
                // Only an attachment whose plaintext begins like a MIME entity is parsed as MIME.
                // A PGP block pasted into the body is always inserted as escaped plain text.
                if (istMimeAnhang && SiehtNachMimeAus(klartext))
                {
                    // Was der Absender im Mail versteckt hat, steht wieder im Mail
                    MimeInhaltEinbauen(mail, klartext, banner);
                }
                else
                {
                    TextEinbauen(mail, TextAusBytes(klartext), banner);
                }

                // The ciphertext is kept as an attachment before the encrypted attachments are
                // removed. Adding appends at the end, so anhangNummer still points to the same
                // attachment. Only when the setting "originalAlsSicherung" is on.
                if (Einstellungen.Aktuell.OriginalAlsSicherung)
                    OriginalAnhaengen(mail, verschluesselt);
                // A value of 0 means the ciphertext came from the body, so there is no attachment
                // to remove.
                if (anhangNummer > 0)
                    VerschluesselteAnhaengeEntfernen(mail, anhangNummer);

                // This check runs after all edits but before the save, so losing the race throws
                // away the local changes instead of overwriting the other instance's result.
                if (AndereInstanzWarSchneller(kennung, mail))
                {
                    Protokoll.Schreiben("Andere Instanz war schneller, überspringe: \"" + mail.Subject + "\"");
                    Verwerfen(mail);
                    return Ergebnis.Konflikt;
                }

                try
                {
                    // If the message class contains the marker name (case-insensitive), it is
                    // reset to plain "IPM.Note" before the save.
                    if ((mail.MessageClass ?? "").IndexOf(MarkierungsFeld,
                        StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        mail.MessageClass = "IPM.Note";
                    }
                }
                catch { }

                // Unser Schild anheften
                Markieren(mail, "entschluesselt " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
                try
                {
                    // A COMException on save is treated as a write conflict with another instance.
                    // The marker that was just set is removed again and the unsaved copy is
                    // discarded.
                    mail.Save();
                }
                catch (COMException)
                {
                    Protokoll.Schreiben("Speicher-Konflikt (andere Instanz), überspringe: \"" + mail.Subject + "\"");
                    MarkierungEntfernen(mail);
                    Verwerfen(mail);
                    return Ergebnis.Konflikt;
                }
                Protokoll.Schreiben("Erfolgreich entschlüsselt gespeichert: \"" + mail.Subject + "\"");
                return Ergebnis.Entschluesselt;
            }
            catch (Exception ex)
            {
                // For unexpected errors the changed in-memory copy is first discarded. A fresh
                // copy is then loaded by EntryID, and the error mark is written onto that copy, so
                // partial edits are not saved along with the mark.
                LetzterFehler = ex.Message;
                Protokoll.Schreiben("FEHLER bei \"" + (mail == null ? "?" : mail.Subject) + "\": " + ex.Message);
                MarkierungEntfernen(mail);
                Verwerfen(mail);
                try
                {
                    var frisch = kennung == null ? null
                        : (Globals.ThisAddIn.Application.Session.GetItemFromID(kennung) as Outlook.MailItem);
                    if (frisch != null)
                        FehlerMarkieren(frisch, "Unerwarteter Fehler: " + ex.Message);
                }
                catch { }
                return Ergebnis.Fehler;
            }
            finally
            {
                // Released on every path, including early returns and the catch block.
                _inArbeit = false;
            }
        }

        /// <summary>
        /// Detects the backup attachment by file name (case-insensitive); any COM error counts as
        /// "no backup".
        /// </summary>
        private static bool HatSicherungsAnhang(Outlook.MailItem mail)
        {
            try
            {
                // Outlook attachment collections are 1-based, hence the loop from 1 to Count.
                for (int i = 1; i <= mail.Attachments.Count; i++)
                {
                    if (string.Equals(mail.Attachments[i].FileName,
                        "Original-verschluesselt.asc", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Deletes the marker property if there is one; errors are swallowed because this runs on
        /// cleanup paths.
        /// </summary>
        private static void MarkierungEntfernen(Outlook.MailItem mail)
        {
            if (mail == null) return;
            try
            {
                var p = mail.UserProperties.Find(MarkierungsFeld);
                if (p != null) p.Delete();
            }
            catch { }
        }

        private static bool IstGesendet(Outlook.MailItem mail)
        {
            try
            {
                var ort = mail.Parent as Outlook.Folder;
                if (ort == null) return false;
                var gesendet = ort.Store.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderSentMail)
                    as Outlook.Folder;
                // The folder's EntryID is compared with that of the same store's Sent Items
                // folder. A parent that is not a folder, or any error, counts as received.
                return gesendet != null && ort.EntryID == gesendet.EntryID;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only a marker value starting with "entschluesselt" counts; a value of "fehler: ..." does
        /// not, so marked failures can be processed again.
        /// </summary>
        private static bool SchonVerarbeitet(Outlook.MailItem mail)
        {
            var p = mail.UserProperties.Find(MarkierungsFeld);
            return p != null && (p.Value as string ?? "").StartsWith("entschluesselt");
        }

        /// <summary>
        /// True, wenn eine andere Outlook-Instanz das Mail inzwischen schon entschlüsselt gespeichert hat.
        /// </summary>
        private static bool AndereInstanzWarSchneller(string kennung, Outlook.MailItem mail)
        {
            // Without an EntryID the fresh copy cannot be fetched, so no conflict is assumed.
            if (string.IsNullOrEmpty(kennung)) return false;
            try
            {
                // GetItemFromID loads the stored state, so a marker saved by another instance
                // shows up there even though this in-memory copy lacks it.
                var frisch = mail.Session.GetItemFromID(kennung)
                    as Outlook.MailItem;
                if (frisch != null && SchonVerarbeitet(frisch))
                    return true;
            }
            catch { }
            return false;
        }

        /// <returns>Rohe verschlüsselte Bytes, null wenn keine PGP-Mail.</returns>
        private static byte[] VerschluesselteDatenFinden(Outlook.MailItem mail,
            out bool istMimeAnhang, out int anhangNummer)
        {
            istMimeAnhang = false;
            anhangNummer = 0;

            // The first qualifying attachment wins. Only names ending in .asc, .pgp, .gpg or .mime
            // are read, and only if their content contains the begin marker.
            for (int i = 1; i <= mail.Attachments.Count; i++)
            {
                var anhang = mail.Attachments[i];
                string name = (anhang.FileName ?? "").ToLowerInvariant();
                if (name.EndsWith(".asc") || name.EndsWith(".pgp") ||
                    name.EndsWith(".gpg") || name.EndsWith(".mime"))
                {
                    // These names are skipped; the last one is the backup written by
                    // OriginalAnhaengen, so a converted mail is not decrypted again.
                    if (name == "version.asc" || name == "signature.asc"
                        || name == "original-verschluesselt.asc")
                        continue;
                    byte[] daten = AnhangLesen(anhang);
                    if (daten == null) continue;
                    // ASCII decoding turns non-ASCII bytes into '?', but the ASCII markers are
                    // still found.
                    string kopf = Encoding.ASCII.GetString(daten);
                    if (kopf.Contains(PgpAnfang))
                    {
                        istMimeAnhang = true;
                        anhangNummer = i;
                        return NurPgpBlock(daten);
                    }
                }
            }

            // Body fallback: the end marker must come after the begin marker, otherwise no PGP is
            // reported.
            string text = mail.Body ?? "";
            int anfang = text.IndexOf(PgpAnfang, StringComparison.Ordinal);
            int ende = text.IndexOf(PgpEnde, StringComparison.Ordinal);
            if (anfang >= 0 && ende > anfang)
            {
                // The length runs up to the end of the end marker. For example, a begin at 3 and
                // an end at 40 give 40 − 3 + 25 = 62 characters.
                string block = text.Substring(anfang, ende - anfang + PgpEnde.Length);
                return Encoding.ASCII.GetBytes(block);
            }
            return null;
        }

        /// <summary>
        /// Nur den eigentlichen PGP-Block weitergeben; Text davor und danach fällt weg.
        /// </summary>
        private static byte[] NurPgpBlock(byte[] daten)
        {
            string text = Encoding.ASCII.GetString(daten);
            int anfang = text.IndexOf(PgpAnfang, StringComparison.Ordinal);
            int ende = text.IndexOf(PgpEnde, StringComparison.Ordinal);
            // If the markers are missing or out of order, the attachment bytes are passed on
            // unchanged.
            if (anfang < 0 || ende <= anfang) return daten;
            return Encoding.ASCII.GetBytes(text.Substring(anfang, ende - anfang + PgpEnde.Length));
        }

        private static byte[] AnhangLesen(Outlook.Attachment anhang)
        {
            // Each read uses a fresh GUID file name in the temp folder, and the finally block
            // deletes it even when saving or reading fails. A failure returns null, and the caller
            // then skips that attachment.
            string tmp = Path.Combine(Path.GetTempPath(), "ElveVo_" + Guid.NewGuid().ToString("N"));
            try
            {
                anhang.SaveAsFile(tmp);
                return File.ReadAllBytes(tmp);
            }
            catch
            {
                return null;
            }
            finally
            {
                try { File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// Entschlüsselt mit dem ersten passenden privaten Schlüssel. Ein gemerktes Kennwort wird zuerst
        /// versucht; sonst wird so lange nachgefragt, bis das Kennwort stimmt oder die Eingabe abgebrochen wird.
        /// </summary>
        private static byte[] EntschluesselnMitKennwortabfrage(byte[] daten,
            out string fehlertext, out bool keinSchluessel)
        {
            fehlertext = null;
            keinSchluessel = false;

            // Candidate keys are the local private keys whose IDs, upper-cased, appear among the
            // message's recipient key IDs. Each key is added once, even if several of its IDs
            // match.
            List<string> alleEmpfaenger = GnuPg.EmpfaengerKeyIds(daten);
            List<GeheimSchluessel> schluessel = GnuPg.GeheimeSchluessel();

            var moegliche = new List<GeheimSchluessel>();
            foreach (var k in schluessel)
                foreach (string unter in k.AlleKeyIds)
                    if (alleEmpfaenger.Contains(unter.ToUpperInvariant()) && !moegliche.Contains(k))
                        moegliche.Add(k);

            // No candidate: the message is reported as having no key, and the recipients are
            // listed by name and ID in the error text.
            if (moegliche.Count == 0)
            {
                var namen = new List<string>();
                foreach (string empfaenger in alleEmpfaenger)
                    namen.Add(GnuPg.SchluesselName(empfaenger) + " (" + empfaenger + ")");
                fehlertext = "Kein passender privater Schlüssel auf diesem Rechner vorhanden. "
                    + "Verschlüsselt für: " + (namen.Count == 0 ? "unbekannt" : string.Join(", ", namen));
                keinSchluessel = true;
                return null;
            }

            foreach (var kandidat in moegliche)
            {
                string kennwort = Kennwoerter.Holen(kandidat.KeyId);

                // A remembered password is tried first. If it is wrong, it is forgotten and the
                // prompt follows. Any other error skips this key and moves on to the next
                // candidate.
                if (kennwort != null)
                {
                    var mitGemerktem = GnuPg.Entschluesseln(daten, kennwort);
                    if (mitGemerktem.Erfolg) return mitGemerktem.Daten;
                    if (mitGemerktem.FalschesKennwort)
                        Kennwoerter.Vergessen(kandidat);
                    else
                    {
                        fehlertext = mitGemerktem.Fehlertext;
                        continue;
                    }
                }

                GpgErgebnis ergebnis;
                // The prompt repeats while the answer is a wrong password. It ends on success, on
                // a null answer (taken as cancel), or on any other error, and the loop then moves
                // to the next key.
                while (true)
                {
                    kennwort = Kennwoerter.Abfragen(kandidat);
                    if (kennwort == null)
                    {
                        fehlertext = "Kennworteingabe abgebrochen.";
                        break;
                    }
                    ergebnis = GnuPg.Entschluesseln(daten, kennwort);
                    if (ergebnis.Erfolg)
                    {
                        // Only a password that actually decrypted the message is remembered.
                        Kennwoerter.Merken(kandidat, kennwort);
                        return ergebnis.Daten;
                    }
                    if (!ergebnis.FalschesKennwort)
                    {
                        fehlertext = ergebnis.Fehlertext;
                        break;
                    }
                }
            }
            // The error text holds the reason from the last key tried; this is only a fallback
            // when none was recorded.
            if (fehlertext == null) fehlertext = "Entschlüsselung nicht möglich.";
            return null;
        }

        private static bool SiehtNachMimeAus(byte[] klartext)
        {
            // At most the first 200 bytes are checked, so a 50-byte plaintext reads just 50. For
            // example, "Content-Type: multipart/mixed" at the start counts as MIME.
            string kopf = Encoding.ASCII.GetString(klartext, 0, Math.Min(klartext.Length, 200));
            return kopf.TrimStart().StartsWith("Content-", StringComparison.OrdinalIgnoreCase)
                || kopf.Contains("Content-Type:");
        }

        private static void MimeInhaltEinbauen(Outlook.MailItem mail, byte[] klartext, string banner)
        {
            MimeEntity teil;
            using (var stream = new MemoryStream(klartext))
            {
                // MimeKit parses the whole decrypted entity from memory.
                teil = MimeEntity.Load(stream);
            }

            string html = null;
            string text = null;
            var anhaenge = new List<string>();
            TeileEinsammeln(teil, ref html, ref text, anhaenge);

            // HTML wins over plain text. If neither part was found, the body is left as it was and
            // only the attachments are added.
            if (html != null)
            {
                mail.BodyFormat = Outlook.OlBodyFormat.olFormatHTML;
                mail.HTMLBody = BannerEinfuegen(html, banner);
            }
            else if (text != null)
            {
                TextEinbauen(mail, text, banner);
            }

            foreach (string datei in anhaenge)
            {
                mail.Attachments.Add(datei, Outlook.OlAttachmentType.olByValue,
                    Type.Missing, Path.GetFileName(datei));
                // Each temp file sits in its own GUID folder from TempDateiName, so the file and
                // then its folder are removed once Outlook has copied it.
                try { File.Delete(datei); Directory.Delete(Path.GetDirectoryName(datei)); } catch { }
            }
        }

        private static void TeileEinsammeln(MimeEntity teil, ref string html,
            ref string text, List<string> anhaenge)
        {
            // The tree is walked depth-first. Only the first non-attachment HTML part and the
            // first plain-text part are kept; later ones are ignored.
            var multipart = teil as Multipart;
            if (multipart != null)
            {
                foreach (var t in multipart)
                    TeileEinsammeln(t, ref html, ref text, anhaenge);
                return;
            }

            var textteil = teil as TextPart;
            if (textteil != null && !textteil.IsAttachment)
            {
                if (textteil.IsHtml)
                {
                    if (html == null) html = textteil.Text;
                }
                else if (text == null)
                {
                    text = textteil.Text;
                }
                return;
            }

            // An embedded message is written out as an .eml-style file and attached, with
            // "Nachricht.eml" as the name when it has none.
            var eingebettet = teil as MessagePart;
            if (eingebettet != null)
            {
                string dateiname = eingebettet.ContentDisposition?.FileName ?? "Nachricht.eml";
                string ziel = TempDateiName(dateiname);
                using (var stream = File.Create(ziel))
                {
                    eingebettet.Message.WriteTo(stream);
                }
                anhaenge.Add(ziel);
                return;
            }

            // Any other leaf part is decoded from its transfer encoding into a temp file, named
            // "Anhang.bin" when it has no file name.
            var datei = teil as MimePart;
            if (datei != null)
            {
                string ziel = TempDateiName(datei.FileName ?? "Anhang.bin");
                using (var stream = File.Create(ziel))
                {
                    datei.Content.DecodeTo(stream);
                }
                anhaenge.Add(ziel);
            }
        }

        private static string TempDateiName(string wunschName)
        {
            // Characters that are invalid in file names become '_'. Each call gets its own GUID
            // folder, so attachments with the same name do not collide; callers delete the file
            // and then the folder.
            foreach (char c in Path.GetInvalidFileNameChars())
                wunschName = wunschName.Replace(c, '_');
            string ordner = Path.Combine(Path.GetTempPath(),
                "ElveVo_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            return Path.Combine(ordner, wunschName);
        }

        /// <summary>
        /// Versucht UTF-8, fällt bei ungültigen Zeichen auf die Systemcodepage zurück; so kommen
        /// deutsche Umlaute, auch aus latin1-Mail, heile an.
        /// </summary>
        private static string TextAusBytes(byte[] daten)
        {
            string text;
            try
            {
                // throwOnInvalidBytes makes invalid UTF-8 raise an exception. For example, a lone
                // latin1 "ä" byte (0xE4) followed by ASCII fails here and falls back to the system
                // code page.
                var utf8 = new UTF8Encoding(false, true);
                text = utf8.GetString(daten);
            }
            catch (DecoderFallbackException)
            {
                text = Encoding.Default.GetString(daten);
            }
            // A leading byte-order mark survives decoding as U+FEFF and is trimmed.
            return text.TrimStart('\uFEFF');
        }

        private static void TextEinbauen(Outlook.MailItem mail, string text, string banner)
        {
            // Plain text always becomes HTML: it is escaped and wrapped in a pre-wrap block, so
            // line breaks stay and long lines still wrap.
            mail.BodyFormat = Outlook.OlBodyFormat.olFormatHTML;
            mail.HTMLBody = "<html><body>" + banner
                + "<pre style=\"font-family:Segoe UI,Arial,sans-serif; white-space:pre-wrap; margin:0;\">"
                + HtmlSchuetzen(text) + "</pre>"
                + "</body></html>";
        }

        /// <summary>Fügt das Banner direkt hinter dem body-Tag ein, sonst vor das ganze HTML.</summary>
        private static string BannerEinfuegen(string html, string banner)
        {
            if (string.IsNullOrEmpty(html)) return banner;
            int koerper = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
            if (koerper >= 0)
            {
                // For example, with html "<body class=x>Hi" the banner is inserted after the first
                // '>' following "<body", giving "<body class=x>" + banner + "Hi".
                int ende = html.IndexOf('>', koerper);
                if (ende >= 0)
                    return html.Substring(0, ende + 1) + banner + html.Substring(ende + 1);
            }
            return banner + html;
        }

        private static string HtmlSchuetzen(string text)
        {
            // The ampersand is replaced first; done later, the "&lt;" already produced would turn
            // into "&amp;lt;". For example, "a<b&c" becomes "a&lt;b&amp;c".
            return (text ?? "")
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }

        private static void OriginalAnhaengen(Outlook.MailItem mail, byte[] verschluesselt)
        {
            // The fixed name is what HatSicherungsAnhang and the attachment search recognise as
            // the backup.
            string tmp = TempDateiName("Original-verschluesselt.asc");
            File.WriteAllBytes(tmp, verschluesselt);
            mail.Attachments.Add(tmp, Outlook.OlAttachmentType.olByValue, Type.Missing,
                "Original-verschluesselt.asc");
            try { File.Delete(tmp); Directory.Delete(Path.GetDirectoryName(tmp)); } catch { }
        }

        /// <summary>Entfernt den verschlüsselten Hauptanhang und "version.asc".</summary>
        private static void VerschluesselteAnhaengeEntfernen(Outlook.MailItem mail, int hauptAnhang)
        {
            // The loop runs backwards so deleting one attachment does not shift the indices still
            // to be visited.
            for (int i = mail.Attachments.Count; i >= 1; i--)
            {
                var anhang = mail.Attachments[i];
                string name = (anhang.FileName ?? "").ToLowerInvariant();
                // Only the main ciphertext attachment and any "version.asc" are removed; all other
                // attachments stay.
                if (i != hauptAnhang && name != "version.asc") continue;
                // Unser Anhang Original-verschluesselt.asc bleibt hier unberührt.
                if (name == "original-verschluesselt.asc") continue;
                anhang.Delete();
            }
        }

        private static void Markieren(Outlook.MailItem mail, string wert)
        {
            // The property is created only on the item, not as a folder field, and an existing
            // marker is overwritten.
            var p = mail.UserProperties.Find(MarkierungsFeld);
            if (p == null)
                p = mail.UserProperties.Add(MarkierungsFeld, Outlook.OlUserPropertyType.olText, false);
            p.Value = wert;
        }

        private static void FehlerMarkieren(Outlook.MailItem mail, string grund)
        {
            Protokoll.Schreiben("FEHLER: \"" + mail.Subject + "\" – " + grund);
            // The first call of the process creates the category in the profile if needed.
            KategorieSicherstellen(mail.Application);

            string kategorien = mail.Categories ?? "";
            // A substring check keeps the category from being added twice; it is appended to the
            // existing categories with "; ".
            if (!kategorien.Contains(FehlerKategorie))
                mail.Categories = string.IsNullOrEmpty(kategorien)
                    ? FehlerKategorie : kategorien + "; " + FehlerKategorie;
            Markieren(mail, "fehler: " + grund);
            try
            {
                mail.Save();
            }
            catch (COMException)
            {
                // If saving the error mark fails, the unsaved copy is discarded.
                Verwerfen(mail);
            }
        }

        /// <summary>
        /// Schließt das Mail ohne Speichern der Änderungen und gibt die COM-Referenz frei.
        /// </summary>
        private static void Verwerfen(Outlook.MailItem mail)
        {
            if (mail == null) return;
            // olDiscard closes the item without saving pending changes; errors from closing are
            // ignored so that the release below still runs.
            try { mail.Close(Outlook.OlInspectorClose.olDiscard); }
            catch { }
            ComFreigabe.Freigeben(mail);
            ComFreigabe.Aufraeumen();
        }

        /// <summary>
        /// Legt die Kategorie „PGP: Fehler" einmal pro Sitzung an, falls sie noch fehlt.
        /// </summary>
        private static void KategorieSicherstellen(Outlook.Application anwendung)
        {
            if (_kategorieGeprueft) return;
            _kategorieGeprueft = true;
            try
            {
                foreach (Outlook.Category kategorie in anwendung.Session.Categories)
                {
                    // An existing category with the exact name is reused; otherwise it is created
                    // in red.
                    if (kategorie.Name == FehlerKategorie) return;
                }
                anwendung.Session.Categories.Add(FehlerKategorie,
                    Outlook.OlCategoryColor.olCategoryColorRed, Type.Missing);
            }
            catch (Exception ex)
            {
                Protokoll.Schreiben("Hinweis: Kategorie konnte nicht angelegt werden: " + ex.Message);
            }
        }
    }
}
