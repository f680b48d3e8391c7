using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Outlook;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Xunit;
using Ergebnis = ElveVo.MailEntschluessler.Ergebnis;

namespace ElveVo.Tests
{
    public class EmpfangenTests
    {
        /// <summary>
        /// The notice the add-in puts at the top of a decrypted mail's HTML body.
        /// </summary>
        private const string Banner = "Diese Nachricht war PGP-verschlüsselt und wurde von ITS MailPGP entschlüsselt.";

        private static string Markierung(Application o, MailItem m) => Umgebung.Markierung(o, m);
        /// <summary>
        /// Loads the item again by its EntryID, so an assertion sees what the store holds after the
        /// add-in saved.
        /// </summary>
        private static MailItem Frisch(Application o, MailItem m) => (MailItem)o.Session.GetItemFromID(m.EntryID);
        private static Folder Posteingang(Application o, int nr = 1) => o.Session.Stores[nr].GetDefaultFolder(OlDefaultFolders.olFolderInbox);
        /// <summary>
        /// Remembers the passphrase of the one secret key, so that tests using a Dialoge with no
        /// answers get no prompt at all.
        /// </summary>
        private static void KennwortMerken() => Kennwoerter.Merken(GnuPg.GeheimeSchluessel().Single(), Umgebung.Kennwort);

        [Fact]
        public void NeueMailImEigenenPosteingangWirdEntschluesselt()
        {
            Umgebung.Einstellen();
            var o = new Application(Umgebung.Ich);
            ThisAddIn addin = Umgebung.Starten(o);
            // Only after this call do mails arriving in the first test get decrypted during
            // o.Empfangen itself.
            Umgebung.HinterDerLizenz(addin);
            MailItem mime, inline;
            // One answer only: the passphrase is asked for the first mail and then remembered,
            // which is what the check on Texte below proves.
            using (var dialoge = new Dialoge(Dialoge.Eingeben(Umgebung.Kennwort)))
            {
                mime = o.Empfangen(Umgebung.PgpMail("PGP/MIME", "Geheim <b>fett</b>", true));
                // Second mail: the passphrase is remembered, the backup switched off.
                Einstellungen.Aktuell.OriginalAlsSicherung = false;
                inline = o.Empfangen(Umgebung.PgpMail("Inline", "Zeile 1 <mit> & Zeichen\nZeile 2", false));
                // A single dialog for two mails shows that the second mail reused the remembered
                // passphrase; the prompt names the own address.
                Assert.Single(dialoge.Texte);
                Assert.Contains("ich@firma.example", dialoge.Texte[0]);
            }

            MailItem m = Frisch(o, mime);
            // The marker starts with "entschluesselt" followed by today's date in dd.MM.yyyy form.
            Assert.StartsWith("entschluesselt " + DateTime.Now.ToString("dd.MM.yyyy"), Markierung(o, m));
            Assert.Equal(OlBodyFormat.olFormatHTML, m.BodyFormat);
            Assert.Contains("<body><div style=", m.HTMLBody);
            Assert.Contains(Banner + "</div><p>Geheim <b>fett</b></p>", m.HTMLBody);
            // The PGP/MIME mail keeps its inner attachment and also gets the encrypted original as
            // a backup, because OriginalAlsSicherung was still on for it.
            Assert.Equal(new[] { "notiz.txt", "Original-verschluesselt.asc" }, m.Attachments.Cast<Attachment>().Select(a => a.FileName));
            Assert.Equal("IPM.Note", m.MessageClass);

            MailItem i = Frisch(o, inline);
            Assert.StartsWith("entschluesselt ", Markierung(o, i));
            Assert.Contains(Banner, i.HTMLBody);
            // Inline plain text is HTML-escaped and placed in a pre block with its line break
            // kept. This mail has no attachments because the backup was switched off before it
            // arrived.
            Assert.Contains("Zeile 1 &lt;mit&gt; &amp; Zeichen\nZeile 2</pre>", i.HTMLBody);
            Assert.DoesNotContain("Vorher", i.Body);
            Assert.Equal(0, i.Attachments.Count);
            ((IEntryPoint)addin).OnShutdown();
        }

        [Fact]
        public void OhneSchluesselBleibtDieMailLiegenUndSchonErledigtesOderDoppeltesWirdErkannt()
        {
            Umgebung.Einstellen();
            var o = new Application(Umgebung.Ich);
            Umgebung.Starten(o);
            // The fourth argument encrypts the mail for another recipient, so no local secret key
            // fits it.
            MailItem fremd = o.Empfangen(Umgebung.PgpMail("Für den Kunden", "nicht für mich", true, "kunde@partner.example"));
            MailItem doppelt = o.Empfangen(Umgebung.PgpMail("Doppelt", "zweimal geholt", true));
            KennwortMerken();
            using (var dialoge = new Dialoge())
            {
                Assert.Equal(Ergebnis.KeinSchluessel, MailEntschluessler.Verarbeite(fremd));
                Assert.Contains("Verschlüsselt für: kunde@partner.example", MailEntschluessler.LetzterFehler);
                // A second attempt on the same mail is skipped instead of failing again, and the
                // failure leaves no marker and the two attachments unchanged.
                Assert.Equal(Ergebnis.Uebersprungen, MailEntschluessler.Verarbeite(Frisch(o, fremd)));

                // Two copies of one mail: the first is saved decrypted, the second finds that and is discarded.
                MailItem eins = Frisch(o, doppelt), zwei = Frisch(o, doppelt);
                // Two objects load the same item: the first saves the decrypted result, the second
                // then conflicts with that save, and a fresh load reports SchonEntschluesselt.
                Assert.Equal(Ergebnis.Entschluesselt, MailEntschluessler.Verarbeite(eins));
                Assert.Equal(Ergebnis.Konflikt, MailEntschluessler.Verarbeite(zwei));
                Assert.Equal(Ergebnis.SchonEntschluesselt, MailEntschluessler.Verarbeite(Frisch(o, doppelt)));
                Assert.Empty(dialoge.Texte);
            }
            Assert.Null(Markierung(o, fremd));
            Assert.Equal(2, Frisch(o, fremd).Attachments.Count);
            // Only one backup attachment exists although the mail was processed three times; the
            // conflict is logged with the mail's subject.
            Assert.Single(Frisch(o, doppelt).Attachments.Cast<Attachment>(), a => a.FileName == "Original-verschluesselt.asc");
            Assert.Contains("Andere Instanz war schneller, überspringe: \"Doppelt\"", Umgebung.Protokolltext);
        }

        [Fact]
        public void FalschesKennwortFragtNeuUndAbbruchMarkiertDenFehler()
        {
            Umgebung.Einstellen();
            var o = new Application(Umgebung.Ich);
            Umgebung.Starten(o);
            MailItem eins = o.Empfangen(Umgebung.PgpMail("Eins", "a", true));
            MailItem zwei = o.Empfangen(Umgebung.PgpMail("Zwei", "b", false));
            // Three answers: the wrong passphrase, then cancelling the prompt that asks again,
            // then cancelling the prompt for the second mail.
            using (var dialoge = new Dialoge(Dialoge.Eingeben("falsch"), Dialoge.Druecken("Abbrechen"), Dialoge.Druecken("Abbrechen")))
            {
                Assert.Equal(Ergebnis.Fehler, MailEntschluessler.Verarbeite(eins));
                Assert.Equal(Ergebnis.Fehler, MailEntschluessler.Verarbeite(zwei));
                Assert.Equal(3, dialoge.Texte.Count);
            }
            foreach (MailItem m in new[] { eins, zwei })
            {
                Assert.Equal("fehler: Kennworteingabe abgebrochen.", Markierung(o, m));
                Assert.Equal("PGP: Fehler", Frisch(o, m).Categories);
            }
            // Both failures share one session category, created once in red.
            Assert.Equal(new[] { "PGP: Fehler" }, o.Session.Categories.Cast<Category>().Select(k => k.Name));
            Assert.Equal(OlCategoryColor.olCategoryColorRed, o.Session.Categories.Cast<Category>().Single().Color);
        }

        [Fact]
        public void GeteiltePostfaecherNachZustaendigkeitOderNachWartezeit()
        {
            string freigabe = Umgebung.NeuerOrdner("freigabe");
            string datei = Path.Combine(freigabe, "zustaendig.txt"), chef = Path.Combine(freigabe, "Lebenszeichen", "chef@firma.example.txt");
            // Each line holds a mailbox, a semicolon and its ranking, separated by commas; a line
            // starting with # is skipped. team ranks chef before me, info lists only chef.
            File.WriteAllText(datei, "# Postfach;Rangfolge\nteam@firma.example;chef@firma.example, ich@firma.example\ninfo@firma.example;chef@firma.example\n");
            Directory.CreateDirectory(Path.GetDirectoryName(chef));
            // A heartbeat file holds a UTC time in round-trip format and a computer name on its
            // second line.
            File.WriteAllText(chef, DateTime.UtcNow.ToString("o") + "\nRECHNER2");
            Umgebung.Einstellen(e => e.ZustaendigkeitPfad = datei);
            var o = new Application(Umgebung.Ich, "team@firma.example", "info@firma.example", "frei@firma.example");
            ThisAddIn addin = Umgebung.Starten(o);
            PostfachUeberwachung ueberwachung = Umgebung.HinterDerLizenz(addin);
            // The control run writes this user's own heartbeat file into the same share.
            ueberwachung.Kontrolldurchlauf();
            Assert.True(File.Exists(Path.Combine(freigabe, "Lebenszeichen", "ich@firma.example.txt")));
            KennwortMerken();
            using (var dialoge = new Dialoge())
            {
                // chef is present and ranks first: his to decrypt.
                MailItem team1 = o.Empfangen(Umgebung.PgpMail("Team 1", "x", true), o.Session.Stores[2]);
                // chef's heartbeat is fresh and chef ranks first for team, so the add-in leaves
                // this mail alone.
                Assert.Null(Markierung(o, team1));
                // chef's heartbeat is 11 minutes old: next in rank is me, at once.
                File.WriteAllText(chef, DateTime.UtcNow.AddMinutes(-11).ToString("o") + "\nRECHNER2");
                // With chef's heartbeat 11 minutes old, chef counts as absent and the next in rank
                // (me) decrypts at once.
                MailItem team2 = o.Empfangen(Umgebung.PgpMail("Team 2", "y", true), o.Session.Stores[2]);
                Assert.StartsWith("entschluesselt", Markierung(o, team2));
                // Nobody of info's ranking is present: everyone may.
                bool eingetragen;
                // chef, the only one listed for info, is now absent, so anyone may decrypt;
                // eingetragen is false because the own address is not in info's list.
                Assert.True(Zustaendigkeit.DarfAutomatisch(o.Session.Stores[3], out eingetragen));
                Assert.False(eingetragen);

                // Not listed: waits 5 to 30 seconds in the queue (only the queue's timer runs from here).
                ueberwachung.Beenden();
                DateTime an = DateTime.Now;
                MailItem frei = o.Empfangen(Umgebung.PgpMail("Frei", "z", true), o.Session.Stores[4]);
                Assert.Null(Markierung(o, frei));
                Assert.True(Dialoge.Warten(() => Markierung(o, frei) != null, 40));
                Assert.InRange((DateTime.Now - an).TotalSeconds, 4.5, 32);
                Assert.Empty(dialoge.Texte);
            }
            // The share is briefly away and back with the file unchanged: its ranking counts again.
            File.WriteAllText(chef, DateTime.UtcNow.ToString("o") + "\nRECHNER2");
            // The ranking is re-read while the file is missing and again once it is back; with
            // chef's heartbeat fresh again, team belongs to chef once more.
            File.Move(datei, datei + ".weg");
            Zustaendigkeit.Aktualisieren();
            File.Move(datei + ".weg", datei);
            Zustaendigkeit.Aktualisieren();
            Assert.False(Zustaendigkeit.DarfAutomatisch(o.Session.Stores[2], out _));
            Assert.Contains("Zuständigkeit team@firma.example: entschlüsselt chef@firma.example.", Umgebung.Protokolltext);
            Assert.Contains("Zuständigkeit team@firma.example: wird von mir entschlüsselt.", Umgebung.Protokolltext);
            ((IEntryPoint)addin).OnShutdown();
        }

        [Fact]
        public void KennwortMitUmlautenGehtAlsUtf8AnGnuPg()
        {
            // A keyring of its own whose key has a passphrase with umlauts, and the console code page of a
            // German Windows.
            string home = Umgebung.NeuerOrdner("umlaute"), bisher = Environment.GetEnvironmentVariable("GNUPGHOME");
            Encoding konsole = Console.InputEncoding;
            // A cache time of zero keeps gpg-agent from holding the passphrase, so it has to come
            // from the add-in's prompt.
            File.WriteAllText(Path.Combine(home, "gpg-agent.conf"), "default-cache-ttl 0\nmax-cache-ttl 0\n");
            // Creates a key for the own address in this home, protected by the umlaut passphrase,
            // without a pinentry window.
            Umgebung.Gpg(home, "--pinentry-mode loopback --passphrase Grüße --quick-gen-key " + Umgebung.Ich + " future-default default 0");
            Umgebung.Einstellen();
            var o = new Application(Umgebung.Ich);
            Umgebung.Starten(o);
            MailItem mail = o.Empfangen(Umgebung.PgpMail("Umlaute", "a", true, home: home));
            try
            {
                Environment.SetEnvironmentVariable("GNUPGHOME", home);
                // Code page 850 as the console input encoding; the test name says the passphrase
                // must still reach GnuPg as UTF-8.
                Console.InputEncoding = Encoding.GetEncoding(850);
                using (var dialoge = new Dialoge(Dialoge.Eingeben("Grüße")))
                {
                    Assert.Equal(Ergebnis.Entschluesselt, MailEntschluessler.Verarbeite(mail));
                    Assert.Single(dialoge.Texte);
                }
            }
            finally
            {
                // Restores the encoding and GNUPGHOME for later tests and stops the agent started
                // for this home.
                Console.InputEncoding = konsole;
                Environment.SetEnvironmentVariable("GNUPGHOME", bisher);
                Umgebung.Gpg(home, "--kill gpg-agent", "gpgconf");
            }
        }

        [Fact]
        public void AngeklickteMailUndKontrolldurchlauf()
        {
            Umgebung.Einstellen();
            var o = new Application(Umgebung.Ich);
            ThisAddIn addin = Umgebung.Starten(o);
            MailItem a = o.Empfangen(Umgebung.PgpMail("Klick", "a", true));
            MailItem b = o.Empfangen(Umgebung.PgpMail("Liegt", "b", false));
            MailItem c = o.Empfangen(Umgebung.KlarMail("Offen"));
            PostfachUeberwachung ueberwachung = Umgebung.HinterDerLizenz(addin);
            Explorer fenster = o.Explorers.Add(Posteingang(o));
            using (var dialoge = new Dialoge(Dialoge.Eingeben(Umgebung.Kennwort)))
            {
                fenster.AddToSelection(a);
                fenster.AddToSelection(b);
                // With two mails selected, nothing is decrypted during 1.5 seconds; a selection of
                // one mail is what triggers decryption.
                Dialoge.Warten(() => false, 1.5);
                Assert.Null(Markierung(o, a));

                fenster.ClearSelection();
                fenster.AddToSelection(a);
                // Selecting only a decrypts it within 5 seconds, and b stays untouched.
                Assert.True(Dialoge.Warten(() => Markierung(o, a) != null, 5));
                Assert.Null(Markierung(o, b));

                // The inbox's server cannot be reached: the run does not count as done, so the next one
                // reads from three days back again.
                o.Session.Stores[1].Getrennt = true;
                // The first run meets a disconnected store and is not counted as done. The second
                // run therefore reads from three days back and decrypts b without a new prompt.
                ueberwachung.Kontrolldurchlauf();
                o.Session.Stores[1].Getrennt = false;
                ueberwachung.Kontrolldurchlauf();
                // Over all these steps, only the passphrase prompt for a appeared.
                Assert.Single(dialoge.Texte);
            }
            Assert.StartsWith("entschluesselt", Markierung(o, b));
            Assert.Null(Markierung(o, c));
            Assert.Contains("(nicht alle Ordner, Kennwortfenster war offen oder Ordner nicht lesbar).", Umgebung.Protokolltext);
            // The log of the complete run counts three mails since the date three days back; the
            // plain mail c gets no marker.
            Assert.Contains("Kontrolle: 3 Mails seit " + DateTime.Now.AddDays(-3).ToString("dd.MM."), Umgebung.Protokolltext);
            ((IEntryPoint)addin).OnShutdown();
        }

        [Fact]
        public void KnopfMailsEntschluesselnMeldetEinzelnOderGezaehlt()
        {
            Umgebung.Einstellen();
            var o = new Application(Umgebung.Ich);
            Umgebung.Starten(o);
            MailItem a = o.Empfangen(Umgebung.PgpMail("Eins", "a", true));
            MailItem b = o.Empfangen(Umgebung.PgpMail("Zwei", "b", true));
            MailItem c = o.Empfangen(Umgebung.KlarMail("Offen"));
            var ribbon = new PgpRibbon();
            // The answers in order: OK for the missing selection, the passphrase, OK for the
            // single result, and OK for the summary.
            using (var dialoge = new Dialoge(Dialoge.Druecken("OK"), Dialoge.Eingeben(Umgebung.Kennwort), Dialoge.Druecken("OK"), Dialoge.Druecken("OK")))
            {
                ribbon.BtnMail_Click(null);
                Explorer fenster = o.Explorers.Add(Posteingang(o));
                fenster.AddToSelection(a);
                ribbon.BtnMail_Click(null);
                // AddToSelection adds to the mail already selected. The third click therefore
                // checks a (already decrypted), b (decrypted now, with no new prompt) and c
                // (plain).
                fenster.AddToSelection(b);
                fenster.AddToSelection(c);
                ribbon.BtnMail_Click(null);

                Assert.Equal("Bitte zuerst eine Mail anklicken.", dialoge.Texte[0]);
                Assert.Equal("Die Mail wurde entschlüsselt und lesbar gespeichert.", dialoge.Texte[2]);
                // The summary counts each outcome on its own line, including zero counts.
                Assert.Equal("3 Mails geprüft:\n\nEntschlüsselt: 1\nBereits entschlüsselt: 1\nNicht verschlüsselt: 1\nNicht möglich: 0", dialoge.Texte[3]);
                Assert.Equal(4, dialoge.Texte.Count);
            }
        }

        [Fact]
        public void KnopfOrdnerEntschluesselnLaeuftDurchUndLaesstSichAnhaltenUndAbbrechen()
        {
            Umgebung.Einstellen();
            var o = new Application(Umgebung.Ich, "team@firma.example");
            Umgebung.Starten(o);
            o.Empfangen(Umgebung.PgpMail("Eins", "a", true));
            o.Empfangen(Umgebung.KlarMail("Offen"));
            o.Empfangen(Umgebung.PgpMail("Zwei", "b", false));
            for (int i = 0; i < 9; i++) o.Empfangen(Umgebung.KlarMail("Team " + i), o.Session.Stores[2]);
            var ribbon = new PgpRibbon();

            // Replaces the folder picker, so the run goes through the inbox without a picker
            // dialog.
            o.Session.OrdnerWahl = () => Posteingang(o);
            // The first dialog the run opens gets no action; the second gets the passphrase.
            using (var dialoge = new Dialoge(f => { }, Dialoge.Eingeben(Umgebung.Kennwort)))
            {
                ribbon.BtnOrdner_Click(null);
                Assert.Equal(2, dialoge.Texte.Count);
            }
            Assert.Contains("Massenlauf fertig: Ordner \"Posteingang\", 3 von 3 Mails – entschlüsselt: 2, schon entschlüsselt: 0, "
                + "nicht verschlüsselt: 1, kein passender Schlüssel: 0, Speicher-Konflikt: 0, übersprungen (schon versucht): 0, Fehler: 0.", Umgebung.Protokolltext);

            o.Session.OrdnerWahl = () => Posteingang(o, 2);
            string angehalten = null;
            // Presses Pause, then a second later reads the paused dialog's text and cancels. The
            // log then reports an aborted run of 0 to 8 of the team store's 9 mails.
            using (var dialoge = new Dialoge(f =>
            {
                Dialoge.Druecken("Pause")(f);
                var spaeter = new System.Windows.Forms.Timer { Interval = 1000 };
                spaeter.Tick += (s, e) => { spaeter.Stop(); angehalten = Dialoge.Text(f); Dialoge.Druecken("Abbrechen")(f); };
                spaeter.Start();
            }))
            {
                ribbon.BtnOrdner_Click(null);
            }
            Assert.Contains("(angehalten)", angehalten);
            Assert.Matches("Massenlauf abgebrochen: Ordner \"Posteingang\", [0-8] von 9 Mails", Umgebung.Protokolltext);

            // A cancelled folder choice (null) starts no run and opens no dialog.
            o.Session.OrdnerWahl = () => null;
            using (var dialoge = new Dialoge())
            {
                ribbon.BtnOrdner_Click(null);
                Assert.Empty(dialoge.Texte);
            }
        }

        [Fact]
        public void EntsperrenMerktKennwoerterUndHoltUebersprungeneNach()
        {
            Umgebung.Einstellen();
            var o = new Application(Umgebung.Ich);
            ThisAddIn addin = Umgebung.Starten(o);
            Umgebung.HinterDerLizenz(addin);
            MailItem spaeter;
            // Cancelling the prompt on arrival leaves the mail marked with an error.
            using (new Dialoge(Dialoge.Druecken("Abbrechen")))
                spaeter = o.Empfangen(Umgebung.PgpMail("Später", "a", true));
            Assert.StartsWith("fehler:", Markierung(o, spaeter));

            using (var dialoge = new Dialoge(Dialoge.Eingeben(Umgebung.Kennwort)))
            {
                // Unlocking asks for the passphrase once, remembers it, and then decrypts the mail
                // that failed before.
                new PgpRibbon().BtnEntsperren_Click(null);
                Assert.Single(dialoge.Texte);
            }
            Assert.StartsWith("entschluesselt", Markierung(o, spaeter));
            Assert.True(Kennwoerter.Vorhanden(GnuPg.GeheimeSchluessel().Single().KeyId));
            Assert.Contains("Entsperren: Kennwörter für 1 Schlüssel erfasst.", Umgebung.Protokolltext);
            ((IEntryPoint)addin).OnShutdown();

            // With an empty keyring, unlocking only reports that no private keys exist. The
            // finally block restores GNUPGHOME and stops the agent of the empty home.
            string leer = Umgebung.NeuerOrdner("leer");
            Environment.SetEnvironmentVariable("GNUPGHOME", leer);
            try
            {
                using (var dialoge = new Dialoge(Dialoge.Druecken("OK")))
                {
                    new PgpRibbon().BtnEntsperren_Click(null);
                    Assert.StartsWith("Auf diesem Rechner sind keine privaten PGP-Schlüssel vorhanden.", dialoge.Texte.Single());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("GNUPGHOME", Umgebung.Gnupg);
                Umgebung.Gpg(leer, "--kill gpg-agent", "gpgconf");
            }
        }
    }
}
