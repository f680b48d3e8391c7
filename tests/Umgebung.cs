/*
 * Shared test environment: one temporary run folder, two GnuPG keyrings, environment variables and
 * the working directory. The static constructor builds all of this once, before the first member
 * is used. Because these are process-wide, test parallelization is switched off for the assembly.
 * Einstellen resets the add-in's static state and writes fresh settings before each start. Laden
 * or Starten then drive the add-in as the VSTO runtime would, and HinterDerLizenz wires up what a
 * licensed start adds. The remaining helpers build mails and .eml files and query gpg.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ElveVo;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElveVo.Tests
{
    /// <summary>
    /// One run folder for all tests: settings and log (XDG_DATA_HOME), a keyring (GNUPGHOME) with the
    /// own key "ich@firma.example" (passphrase "geheim") and public keys of others, and the Gpg4win
    /// paths of stubs/gpg4win in the working directory.
    /// </summary>
    internal static class Umgebung
    {
        internal const string Ich = "ich@firma.example", Kennwort = "geheim";
        /// <summary>
        /// Gnupg is the keyring the add-in uses; Fremd holds the private parts of the other
        /// parties' keys.
        /// </summary>
        internal static readonly string Wurzel, Gnupg, Fremd;

        /// <summary>
        /// Keys for others are generated in Fremd, exported and imported into Gnupg, so Gnupg gets
        /// their public parts only. GNUPGHOME is set for the add-in after that; Gpg itself always
        /// passes its own home.
        /// </summary>
        static Umgebung()
        {
            // The GUID suffix gives every test run its own folder, so leftovers from earlier runs
            // cannot interfere.
            Wurzel = Path.Combine(Path.GetTempPath(), "ElveVo-Tests-" + Guid.NewGuid().ToString("N"));
            Gnupg = Path.Combine(Wurzel, "gnupg");
            Fremd = Path.Combine(Wurzel, "fremd");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Wurzel, "daten"));
            foreach (string home in new[] { Gnupg, Fremd })
            {
                Directory.CreateDirectory(home);
                // Cache lifetimes of zero keep gpg-agent from remembering passphrases, so every
                // secret-key operation needs the passphrase supplied again.
                File.WriteAllText(Path.Combine(home, "gpg-agent.conf"), "default-cache-ttl 0\nmax-cache-ttl 0\n");
            }
            // Loopback pinentry takes the passphrase from the command line; the final 0 makes the
            // key never expire.
            Gpg(Gnupg, "--pinentry-mode loopback --passphrase " + Kennwort + " --quick-gen-key " + Ich + " future-default default 0");
            // Keys whose private part lives elsewhere: recipients and a key for a rule.
            foreach (string adresse in new[] { "kunde@partner.example", "gruppe@partner.example", "chef@firma.example" })
                Gpg(Fremd, "--pinentry-mode loopback --passphrase \"\" --quick-gen-key " + adresse + " future-default default 0");
            // A key that can only sign: it is listed, but gpg cannot encrypt to it.
            Gpg(Fremd, "--pinentry-mode loopback --passphrase \"\" --quick-gen-key nursignatur@partner.example ed25519 sign 0");
            File.WriteAllText(Path.Combine(Wurzel, "fremd.asc"), Gpg(Fremd, "--armor --export"));
            Gpg(Gnupg, "--import \"" + Path.Combine(Wurzel, "fremd.asc") + "\"");
            Environment.SetEnvironmentVariable("GNUPGHOME", Gnupg);

            string lauf = Path.Combine(Wurzel, "lauf");
            // The stub script gets the lauf folder as its argument, and the constructor waits for
            // it to finish before making that folder the working directory.
            Process.Start(new ProcessStartInfo("sh", "\"" + Path.Combine(Repo, "stubs", "gpg4win") + "\" \"" + lauf + "\"") { UseShellExecute = false }).WaitForExit();
            Directory.SetCurrentDirectory(lauf);
            // At process exit, gpgconf stops the agents of both keyrings; Gpg adds --batch only
            // for gpg, not for gpgconf.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                foreach (string home in new[] { Gnupg, Fremd }) Gpg(home, "--kill gpg-agent", "gpgconf");
            };
        }

        internal static string Repo
        {
            get
            {
                // Walks up from the base directory until a folder containing "stubs" is found.
                // TrimEnd('/') makes GetDirectoryName return the parent instead of only stripping
                // a trailing slash.
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
                return d;
            }
        }

        /// <summary>
        /// Runs a program with GNUPGHOME set to home and returns its standard output.
        /// </summary>
        internal static string Gpg(string home, string argumente, string programm = "gpg")
        {
            var info = new ProcessStartInfo(programm, (programm == "gpg" ? "--batch " : "") + argumente)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["GNUPGHOME"] = home;
            using (var p = Process.Start(info))
            {
                // Standard error is drained asynchronously while standard output is read to the
                // end, so a full error pipe cannot block the child process.
                var fehler = p.StandardError.ReadToEndAsync();
                string aus = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return aus;
            }
        }

        /// <summary>
        /// Fresh settings (and no log, no licence date) for one test, and the add-in's session state of a
        /// new Outlook start. The licence key is set and its server does not answer, so the start does
        /// not ask for a key and ends refused.
        /// </summary>
        internal static Einstellungen Einstellen(Action<Einstellungen> aenderung = null)
        {
            // Besides SitzungZuruecksetzen, two private static fields are reset by reflection. If
            // either field is renamed, GetField returns null and this line throws.
            MailEntschluessler.SitzungZuruecksetzen();
            ((HashSet<string>)typeof(MailEntschluessler).GetField("_keinPgp", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
            typeof(MailEntschluessler).GetField("_kategorieGeprueft", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            // Forgets any stored passphrase for every secret key, so no test inherits one from an
            // earlier test.
            foreach (GeheimSchluessel k in GnuPg.GeheimeSchluessel()) Kennwoerter.Vergessen(k);
            // The licence date file sits in the same folder as the log.
            foreach (string datei in new[] { Protokoll.Dateipfad, Path.Combine(Path.GetDirectoryName(Protokoll.Dateipfad), "lizenz.dat") })
                if (File.Exists(datei)) File.Delete(datei);
            // FreierPort releases the port before returning, so nothing answers at this URL. The
            // defaults are set before aenderung runs, so the callback can override them, as
            // StartTests does with its own server URL and a null key.
            var e = new Einstellungen { LizenzServerUrl = "http://127.0.0.1:" + FreierPort(), Lizenzschluessel = "PRUEF-SCHLUESSEL" };
            aenderung?.Invoke(e);
            // The settings are saved after the change, so the add-in reads the final values when
            // it loads.
            e.Speichern();
            return e;
        }

        /// <summary>
        /// Returns an empty string when no log file has been written yet.
        /// </summary>
        internal static string Protokolltext => File.Exists(Protokoll.Dateipfad) ? File.ReadAllText(Protokoll.Dateipfad) : "";

        /// <summary>Loads the add-in the way the VSTO runtime does: construct, then drive it through IEntryPoint.</summary>
        internal static ThisAddIn Laden(Application anwendung)
        {
            // Globals keeps the loaded add-in and its factory in private statics; clearing them
            // means each test's load starts without an earlier instance.
            foreach (string feld in new[] { "_ThisAddIn", "_factory" })
                typeof(Globals).GetField(feld, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // One Laufzeit object serves as both constructor arguments and as the argument to
            // Initialize.
            var laufzeit = new Laufzeit(anwendung);
            var addin = new ThisAddIn(laufzeit, laufzeit);
            IEntryPoint eintritt = addin;
            // The entry-point calls follow the order the runtime uses. The add-in's start logic,
            // including its dialogs, runs within these calls.
            eintritt.Initialize(laufzeit);
            eintritt.InitializeDataBindings();
            eintritt.FinishInitialization();
            return addin;
        }

        /// <summary>Starts Outlook with the add-in; the licence is refused and its message confirmed.</summary>
        internal static ThisAddIn Starten(Application anwendung)
        {
            // One answer is enough here: Einstellen sets a key, so no key prompt appears, and only
            // the refusal message needs OK.
            using (var dialoge = new Dialoge(Dialoge.Druecken("OK")))
            {
                ThisAddIn addin = Laden(anwendung);
                Assert.False(Lizenz.Aktiv);
                return addin;
            }
        }

        /// <summary>What the start does behind a valid licence: the send hook and the monitoring.</summary>
        internal static PostfachUeberwachung HinterDerLizenz(ThisAddIn addin)
        {
            // Application_ItemSend is private, so it is bound to this instance through
            // CreateDelegate and attached as the ItemSend handler.
            MethodInfo senden = typeof(ThisAddIn).GetMethod("Application_ItemSend", BindingFlags.Instance | BindingFlags.NonPublic);
            addin.Application.ItemSend += (ApplicationEvents_11_ItemSendEventHandler)Delegate.CreateDelegate(typeof(ApplicationEvents_11_ItemSendEventHandler), addin, senden);
            var ueberwachung = new PostfachUeberwachung();
            ueberwachung.Starten(addin.Application);
            // Storing the monitoring in the nonpublic Ueberwachung property makes
            // addin.Ueberwachung non-null, as after a licensed start.
            typeof(ThisAddIn).GetProperty("Ueberwachung", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(addin, ueberwachung);
            return ueberwachung;
        }

        internal static MailItem NeueMail(Application anwendung, string an, string betreff, string text, params string[] anhaenge)
        {
            var mail = (MailItem)anwendung.CreateItem(OlItemType.olMailItem);
            // Several recipients are given in one string separated by ';'; a single address yields
            // one recipient.
            foreach (string adresse in an.Split(';')) mail.Recipients.Add(adresse);
            mail.Subject = betreff;
            // Text starting with "<html" switches the mail to HTML; anything else is set as the
            // plain body.
            if (text.StartsWith("<html")) { mail.BodyFormat = OlBodyFormat.olFormatHTML; mail.HTMLBody = text; }
            else mail.Body = text;
            // Each attachment is added by value, and its file name serves as the display name.
            foreach (string datei in anhaenge) mail.Attachments.Add(datei, OlAttachmentType.olByValue, Type.Missing, Path.GetFileName(datei));
            return mail;
        }

        /// <summary>
        /// An .eml from kunde@partner.example encrypted for "fuer": PGP/MIME (HTML and an attachment
        /// "notiz.txt" inside, "version.asc" and "encrypted.asc" outside) or an inline block in the text.
        /// </summary>
        internal static string PgpMail(string betreff, string klartext, bool alsMime, string fuer = Ich, string home = null)
        {
            // Each call gets its own folder, so the fixed file names klar.txt, block.asc and
            // mail.eml never collide.
            string ordner = NeuerOrdner("eml");
            string klar = Path.Combine(ordner, "klar.txt"), block = Path.Combine(ordner, "block.asc");
            // For PGP/MIME the whole inner MIME entity is encrypted, not just the text.
            File.WriteAllText(klar, !alsMime ? klartext
                : "Content-Type: multipart/mixed; boundary=\"innen\"\r\n\r\n--innen\r\nContent-Type: text/html; charset=utf-8\r\n\r\n"
                + "<html><body><p>" + klartext + "</p></body></html>\r\n--innen\r\nContent-Type: text/plain; name=\"notiz.txt\"\r\n"
                + "Content-Disposition: attachment; filename=\"notiz.txt\"\r\n\r\nNotiz zu " + betreff + "\r\n--innen--\r\n");
            // --trust-model always lets gpg encrypt to imported keys that were never certified.
            // home defaults to the add-in's keyring.
            Gpg(home ?? Gnupg, "--trust-model always --armor -r " + fuer + " -o \"" + block + "\" --encrypt \"" + klar + "\"");
            string kopf = "From: kunde@partner.example\r\nTo: " + Ich + "\r\nSubject: " + betreff + "\r\nMIME-Version: 1.0\r\n";
            string eml = Path.Combine(ordner, "mail.eml");
            // The PGP/MIME form uses the multipart/encrypted layout of RFC 3156: a version part,
            // then the armored block. The inline form places the block between the plain lines
            // "Vorher" and "Nachher".
            File.WriteAllText(eml, alsMime
                ? kopf + "Content-Type: multipart/encrypted; protocol=\"application/pgp-encrypted\"; boundary=\"aussen\"\r\n\r\n"
                  + "--aussen\r\nContent-Type: application/pgp-encrypted; name=\"version.asc\"\r\nContent-Disposition: attachment; filename=\"version.asc\"\r\n\r\n"
                  + "Version: 1\r\n\r\n--aussen\r\nContent-Type: application/octet-stream; name=\"encrypted.asc\"\r\n"
                  + "Content-Disposition: inline; filename=\"encrypted.asc\"\r\n\r\n" + File.ReadAllText(block) + "\r\n--aussen--\r\n"
                : kopf + "Content-Type: text/plain; charset=utf-8\r\n\r\nVorher\r\n" + File.ReadAllText(block) + "Nachher\r\n");
            return eml;
        }

        internal static string KlarMail(string betreff)
        {
            string eml = Path.Combine(NeuerOrdner("eml"), "mail.eml");
            // A plain mail with no MIME headers at all, so the add-in has nothing encrypted to
            // find in it.
            File.WriteAllText(eml, "From: kunde@partner.example\r\nTo: " + Ich + "\r\nSubject: " + betreff + "\r\n\r\nNur Text.\r\n");
            return eml;
        }

        /// <summary>The add-in's marker on the saved mail, null if there is none.</summary>
        internal static string Markierung(Application anwendung, MailItem mail)
        {
            // Reloads the mail by EntryID, so the mail must already be saved. It then looks up the
            // user property named by MarkierungsFeld.
            UserProperty p = ((MailItem)anwendung.Session.GetItemFromID(mail.EntryID)).UserProperties.Find(MailEntschluessler.MarkierungsFeld);
            return p == null ? null : (string)p.Value;
        }

        /// <summary>The key ID of an address's encryption subkey, as gpg lists it.</summary>
        internal static string Unterschluessel(string adresse)
        {
            // Uses the first "sub:" line of the colon listing; an address with no subkey makes
            // First throw.
            string zeile = Gpg(Gnupg, "--with-colons --list-keys " + adresse).Split('\n').First(z => z.StartsWith("sub:"));
            // In gpg's colon format the fifth field, index 4, is the key ID.
            return zeile.Split(':')[4];
        }

        internal static int FreierPort()
        {
            // Port 0 lets the operating system pick a free loopback port. The listener is stopped
            // at once, so the caller can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>The maker's servers (stubs/Hersteller) on a free loopback port.</summary>
        internal static HttpListener Hersteller(out string url, string downloads = null)
        {
            int port = FreierPort();
            url = "http://127.0.0.1:" + port + "/";
            // The global:: prefix is needed because the method's own name Hersteller would
            // otherwise hide that namespace. Downloads are served from the run folder unless
            // another folder is given, and the caller must dispose the returned listener.
            return global::Hersteller.Server.Starten(port, downloads ?? Wurzel);
        }

        internal static string NeuerOrdner(string name)
        {
            // The first eight hex digits of a GUID keep folders with the same name apart.
            string d = Path.Combine(Wurzel, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
