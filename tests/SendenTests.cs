/*
 * Tests sending through the add-in against an Application that writes each sent mail as a numbered
 * .eml file into its Ausgang folder. Local rules and a central rule file decide per recipient
 * whether to encrypt and which key to use. VorDemSenden turns a mail into a PGP/MIME attachment,
 * which leaves as multipart/encrypted. A missing key prompts the user, a GnuPG failure or an
 * unsavable attachment blocks the send, and a round trip checks decryption on receipt and the
 * post-send sweep of the sent copy. Tests that start the add-in pass the license with
 * HinterDerLizenz and end with OnShutdown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Outlook;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using MimeKit;
using Xunit;

namespace ElveVo.Tests
{
    public class SendenTests
    {
        /// <summary>
        /// These MAPI property tags give the attachment's tag and MIME type, read back through
        /// PropertyAccessor.
        /// </summary>
        private const string PrAttachTag = "http://schemas.microsoft.com/mapi/proptag/0x370A0102";
        private const string PrAttachMimeTag = "http://schemas.microsoft.com/mapi/proptag/0x370E001F";

        private static Application Outlook()
        {
            // Each call gets a new outbox folder, so the first mail a test sends is 1.eml.
            return new Application(Umgebung.Ich) { Ausgang = Umgebung.NeuerOrdner("ausgang") };
        }

        /// <summary>
        /// For example, nr 2 gives 2.eml inside the outbox folder.
        /// </summary>
        private static string Ausgang(Application o, int nr) => Path.Combine(o.Ausgang, nr + ".eml");

        [Fact]
        public void OhneRegelOderMitNeinRegelGehtDieMailUnveraendertHinaus()
        {
            // The first recipient hits a "nein" rule and the second matches no rule; both must
            // leave as plain text.
            Umgebung.Einstellen(e => e.LokaleRegeln.Add(new SendeRegel { Muster = "*@partner.example", Verschluesseln = false }));
            Application o = Outlook();
            ThisAddIn addin = Umgebung.Starten(o);
            Umgebung.HinterDerLizenz(addin);
            using (var dialoge = new Dialoge())
            {
                Umgebung.NeueMail(o, "kunde@partner.example", "Nein-Regel", "Offen 1").Send();
                Umgebung.NeueMail(o, "jemand@anders.example", "Keine Regel", "Offen 2").Send();
                Assert.Empty(dialoge.Texte);
            }
            Assert.Equal("Offen 1", MimeMessage.Load(Ausgang(o, 1)).TextBody.Trim());
            Assert.Equal("Offen 2", MimeMessage.Load(Ausgang(o, 2)).TextBody.Trim());
            ((IEntryPoint)addin).OnShutdown();
        }

        [Fact]
        public void LokaleUndZentraleRegelnEntscheidenUndLiefernDenSchluessel()
        {
            string datei = Path.Combine(Umgebung.NeuerOrdner("regeln"), "regeln.txt");
            // In the central file, lines starting with # or ; and blank lines are comments.
            // Columns may be separated by ';', ',' or a tab, the third column names the key, and a
            // line with only a pattern means encrypt.
            File.WriteAllText(datei, "# zentrale Regeln\n; auch ein Kommentar\n\npartner.example;ja;gruppe@partner.example\n"
                + "chef@partner.example,nein\n*@lokal.example\tja\nandere.example;nein\nvoll.example\n");
            Einstellungen e = Umgebung.Einstellen(x =>
            {
                x.ZentralerRegelPfad = datei;
                x.LokaleRegeln.Add(new SendeRegel { Muster = "@lokal.example", Verschluesseln = false });
                x.LokaleRegeln.Add(new SendeRegel { Muster = "sonder@andere.example", Verschluesseln = true, Schluessel = "chef@firma.example" });
            });

            // Matching ignores case: the mixed-case address still matches partner.example.
            Assert.True(e.MussVerschluesseln("Kunde@Partner.example"));
            Assert.False(e.MussVerschluesseln("chef@partner.example"));       // genaue Adresse vor Domain
            Assert.False(e.MussVerschluesseln("x@lokal.example"));            // lokal vor zentral
            Assert.True(e.MussVerschluesseln("sonder@andere.example"));
            Assert.False(e.MussVerschluesseln("wer@andere.example"));
            Assert.True(e.MussVerschluesseln("a@voll.example"));              // ohne zweite Spalte: ja
            // An address no rule matches is not encrypted.
            Assert.False(e.MussVerschluesseln("a@sonst.example"));
            // A key column replaces the recipient; without one the recipient's own address is
            // used, trimmed.
            Assert.Equal("gruppe@partner.example", e.SchluesselFuer("kunde@partner.example"));
            Assert.Equal("chef@firma.example", e.SchluesselFuer("sonder@andere.example"));
            Assert.Equal("a@voll.example", e.SchluesselFuer(" a@voll.example "));
            Assert.Equal(6, e.AlleRegeln().Count);

            // A settings file without local rules (written by hand) still gives the central ones.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(Protokoll.Dateipfad), "einstellungen.json"), "{\"zentralerRegelPfad\":\"" + datei + "\"}");
            Assert.True(Einstellungen.Laden().MussVerschluesseln("kunde@partner.example"));
        }

        [Fact]
        public void MitAllenSchluesselnGehtDieMailAlsPgpMimeAnhangHinaus()
        {
            string ordner = Umgebung.NeuerOrdner("anhang");
            File.WriteAllBytes(Path.Combine(ordner, "daten.bin"), new byte[] { 0, 1, 2, 250, 255 });
            Umgebung.Einstellen(e =>
            {
                // GesendetSchluessel adds this key as an extra recipient; the encrypted block must
                // name chef's subkey next to gruppe's.
                e.GesendetSchluessel = "chef@firma.example";
                e.LokaleRegeln.Add(new SendeRegel { Muster = "partner.example", Verschluesseln = true, Schluessel = "gruppe@partner.example" });
            });
            Application o = Outlook();
            MailItem mail = Umgebung.NeueMail(o, "kunde@partner.example", "Vertrag",
                "<html><body><p>Geheimer <b>Vertrag</b></p></body></html>", Path.Combine(ordner, "daten.bin"));
            // What ItemSend runs; the transport then sends what it left.
            bool abbrechen;
            // This calls the send hook directly; abbrechen false lets the following Send go ahead.
            MailVerschluessler.VorDemSenden(mail, out abbrechen);

            Assert.False(abbrechen);
            // After the hook the mail carries one attachment with a fixed name, tag and
            // multipart/signed type, and an empty body. The transport turns this into the
            // multipart/encrypted message checked below.
            Assert.Equal("IPM.Note.InfoPathForm.ElveVo.SMIME.MultipartSigned", mail.MessageClass);
            Assert.Equal(1, mail.Attachments.Count);
            Attachment mime = mail.Attachments[1];
            Assert.Equal("ElveVo_MIME.mime", mime.FileName);
            Assert.Equal(new byte[] { 42, 134, 72, 134, 247, 20, 3, 10, 4 }, (byte[])mime.PropertyAccessor.GetProperty(PrAttachTag));
            Assert.Equal("multipart/signed", mime.PropertyAccessor.GetProperty(PrAttachMimeTag));
            Assert.Equal("", mail.Body);

            mail.Send();
            MimeMessage draussen = MimeMessage.Load(Ausgang(o, 1));
            Assert.Equal("multipart/encrypted", draussen.Body.ContentType.MimeType);
            Assert.Equal("application/pgp-encrypted", draussen.Body.ContentType.Parameters["protocol"]);
            // In multipart/encrypted, index 0 is the version part and index 1 holds the encrypted
            // data.
            var block = (MimePart)((Multipart)draussen.Body)[1];
            var puffer = new MemoryStream();
            block.Content.DecodeTo(puffer);
            // Key IDs are compared after sorting, so their order in the packet does not matter.
            // kunde's own key is absent because the rule's key replaces it.
            var empfaenger = GnuPg.EmpfaengerKeyIds(puffer.ToArray());
            Assert.Equal(new[] { Umgebung.Unterschluessel("chef@firma.example"), Umgebung.Unterschluessel("gruppe@partner.example") }.OrderBy(x => x),
                         empfaenger.OrderBy(x => x));

            // chef's private key (elsewhere) opens it: the original HTML and attachment.
            string verschluesselt = Path.Combine(ordner, "block.asc");
            File.WriteAllBytes(verschluesselt, puffer.ToArray());
            // A MIME-Version header is prepended to the decrypted output before MimeKit parses it
            // as a message.
            MimeMessage innen = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(
                "MIME-Version: 1.0\r\n" + Umgebung.Gpg(Umgebung.Fremd, "--decrypt \"" + verschluesselt + "\""))));
            Assert.Contains("Geheimer <b>Vertrag</b>", innen.HtmlBody);
            Assert.Equal("daten.bin", innen.Attachments.Single().ContentDisposition.FileName);
            Assert.Contains("Verschlüsselt gesendet an: kunde@partner.example", Umgebung.Protokolltext);
        }

        [Fact]
        public void FehltEinSchluesselFragtDasAddInUndNeinBrichtAbJaSendetOffen()
        {
            // This rule requires encryption for a domain that has no known key.
            Umgebung.Einstellen(e => e.LokaleRegeln.Add(new SendeRegel { Muster = "unbekannt.example", Verschluesseln = true }));
            Application o = Outlook();
            ThisAddIn addin = Umgebung.Starten(o);
            Umgebung.HinterDerLizenz(addin);
            // The scripted answers are used in order: Nein for the first prompt and Ja for the
            // second.
            using (var dialoge = new Dialoge(Dialoge.Druecken("Nein"), Dialoge.Druecken("Ja")))
            {
                Umgebung.NeueMail(o, "wer@unbekannt.example", "Frage", "Ohne Schlüssel").Send();
                // After Nein nothing reaches the outbox; after Ja the same text leaves unencrypted
                // as 1.eml.
                Assert.False(File.Exists(Ausgang(o, 1)));
                Assert.StartsWith("Für folgende Empfänger ist kein Schlüssel vorhanden:\n\nwer@unbekannt.example", dialoge.Texte[0]);

                Umgebung.NeueMail(o, "wer@unbekannt.example", "Frage", "Ohne Schlüssel").Send();
                Assert.Equal(2, dialoge.Texte.Count);
            }
            Assert.Equal("Ohne Schlüssel", MimeMessage.Load(Ausgang(o, 1)).TextBody.Trim());
            Assert.Contains("Unverschlüsselt gesendet (Benutzer bestätigt), fehlende Schlüssel: wer@unbekannt.example", Umgebung.Protokolltext);
            ((IEntryPoint)addin).OnShutdown();
        }

        [Fact]
        public void ScheitertGnuPgWirdDieMailBlockiert()
        {
            // The assertions below expect GnuPG to fail for this recipient.
            Umgebung.Einstellen(e => e.LokaleRegeln.Add(new SendeRegel { Muster = "nursignatur@partner.example", Verschluesseln = true }));
            Application o = Outlook();
            ThisAddIn addin = Umgebung.Starten(o);
            Umgebung.HinterDerLizenz(addin);
            MailItem mail = Umgebung.NeueMail(o, "nursignatur@partner.example", "Blockiert", "Bleibt hier");
            using (var dialoge = new Dialoge(Dialoge.Druecken("OK")))
            {
                mail.Send();
                Assert.Equal(new[] { "Die Verschlüsselung ist fehlgeschlagen. Die Nachricht wurde NICHT gesendet." }, dialoge.Texte);
            }
            Assert.False(File.Exists(Ausgang(o, 1)));
            // The blocked mail keeps its body and its IPM.Note class, so nothing of the send
            // attempt remains on it.
            Assert.Equal("Bleibt hier", mail.Body);
            Assert.Equal("IPM.Note", mail.MessageClass);
            Assert.Contains("FEHLER beim Verschlüsseln. GnuPG meldet:", Umgebung.Protokolltext);

            // An attachment that cannot be saved (an embedded object) blocks the mail too, instead of leaving it out.
            Einstellungen.Aktuell.LokaleRegeln.Add(new SendeRegel { Muster = "partner.example", Verschluesseln = true });
            string objekt = Path.Combine(Umgebung.NeuerOrdner("objekt"), "Tabelle");
            File.WriteAllText(objekt, "eingebettet");
            mail = Umgebung.NeueMail(o, "kunde@partner.example", "Mit Objekt", "Siehe Tabelle");
            mail.Attachments.Add(objekt, OlAttachmentType.olOLE, Type.Missing, "Tabelle");
            using (var dialoge = new Dialoge(Dialoge.Druecken("OK")))
            {
                mail.Send();
                Assert.StartsWith("Beim Verschlüsseln ist ein Fehler aufgetreten. Die Nachricht wurde NICHT gesendet.", dialoge.Texte.Single());
            }
            Assert.False(File.Exists(Ausgang(o, 1)));
            // The embedded object stays on the mail instead of being dropped.
            Assert.Equal("Tabelle", mail.Attachments[1].FileName);
            ((IEntryPoint)addin).OnShutdown();
        }

        [Fact]
        public void GesendetVerschluesseltEmpfangenUndWiederEntschluesselt()
        {
            string ordner = Umgebung.NeuerOrdner("anhang");
            File.WriteAllText(Path.Combine(ordner, "liste.txt"), "Punkt 1\nPunkt 2\n");
            Umgebung.Einstellen(e => e.LokaleRegeln.Add(new SendeRegel { Muster = "partner.example", Verschluesseln = true }));
            Application o = Outlook();
            ThisAddIn addin = Umgebung.Starten(o);
            // HinterDerLizenz returns the mailbox watcher whose post-send sweep is driven below.
            PostfachUeberwachung ueberwachung = Umgebung.HinterDerLizenz(addin);

            Umgebung.NeueMail(o, "kunde@partner.example", "Rundreise", "Hallo Kunde, anbei die Liste.", Path.Combine(ordner, "liste.txt")).Send();
            // The outbox file must not contain the plain text.
            Assert.DoesNotContain("Hallo Kunde", File.ReadAllText(Ausgang(o, 1)));

            // A scripted passphrase answers the single prompt raised when the mail arrives.
            using (var dialoge = new Dialoge(Dialoge.Eingeben(Umgebung.Kennwort)))
            {
                MailItem angekommen = o.Empfangen(Ausgang(o, 1));
                Assert.Single(dialoge.Texte);
                // The mail is fetched again by EntryID so the test sees the saved decrypted state,
                // not the object in hand.
                var mail = (MailItem)o.Session.GetItemFromID(angekommen.EntryID);
                Assert.Contains("Diese Nachricht war PGP-verschlüsselt und wurde von ITS MailPGP entschlüsselt.", mail.HTMLBody);
                Assert.Contains("Hallo Kunde, anbei die Liste.", mail.Body);
                var namen = mail.Attachments.Cast<Attachment>().Select(a => a.FileName).ToList();
                Assert.Contains("liste.txt", namen);
                // The encrypted block is kept as Original-verschluesselt.asc, while encrypted.asc
                // does not appear.
                Assert.Contains("Original-verschluesselt.asc", namen);
                Assert.DoesNotContain("encrypted.asc", namen);
            }

            // The sent copy: the sweep after sending opens it with the remembered passphrase.
            Folder gesendet = o.Session.Stores[1].GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
            // The private timer is read by reflection; sending must have switched it on.
            var timer = (System.Windows.Forms.Timer)typeof(PostfachUeberwachung).GetField("_nachVersandTimer",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(ueberwachung);
            Assert.True(timer.Enabled);
            using (var dialoge = new Dialoge())
            {
                // One sweep step runs directly instead of waiting for the timer. No dialog may
                // appear, because the passphrase entered on receipt is reused.
                typeof(PostfachUeberwachung).GetMethod("NachVersandSchritt", System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic).Invoke(ueberwachung, null);
                Assert.Empty(dialoge.Texte);
            }
            var kopie = (MailItem)gesendet.Items[1];
            Assert.Contains("Diese Nachricht wurde verschlüsselt gesendet.", kopie.HTMLBody);
            Assert.Contains("Hallo Kunde", kopie.Body);
            // The sent copy is back to plain IPM.Note with readable text.
            Assert.Equal("IPM.Note", kopie.MessageClass);
            ((IEntryPoint)addin).OnShutdown();
        }
    }
}
