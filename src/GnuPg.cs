/*
 * Runs gpg.exe as a child process to list secret and public keys, read recipient key IDs from
 * encrypted data, encrypt for mail addresses and decrypt with a passphrase. Every gpg call goes
 * through Ausfuehren, which finds gpg through GpgPfad, starts it with redirected streams,
 * optionally sends one passphrase line on stdin, and returns stdout with stderr in an out
 * parameter. Encryption and decryption pass data to gpg through temporary files and delete them
 * afterwards. Failures come back as null, empty lists or a GpgErgebnis and are written to
 * Protokoll rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ElveVo
{
    /// <summary>Ein privater Schlüssel auf diesem Rechner.</summary>
    internal class GeheimSchluessel
    {
        internal string KeyId;       // Schlüssel-ID des Hauptschlüssels
        internal string Benutzer;    // erste Benutzerkennung
        /// <summary>
        /// Holds the main key ID first, then one entry per subkey in the order gpg lists them;
        /// GeheimeSchluessel fills it.
        /// </summary>
        internal List<string> AlleKeyIds = new List<string>();
    }

    /// <summary>
    /// Outcome of Entschluesseln: Daten is set only when Erfolg is true; otherwise Fehlertext holds
    /// a message for the user, and at most one flag is set, telling a wrong passphrase apart from a
    /// missing private key.
    /// </summary>
    internal class GpgErgebnis
    {
        internal bool Erfolg;
        internal byte[] Daten;
        internal string Fehlertext;
        internal bool FalschesKennwort;
        internal bool KeinSchluessel;
    }

    /// <summary>Rechnet mit GnuPG (gpg.exe aus Gpg4win).</summary>
    internal static class GnuPg
    {
        /// <summary>
        /// Cached path of gpg.exe, filled on the first read of GpgPfad that finds the file; while
        /// it stays null, each read checks the disk again.
        /// </summary>
        private static string _gpgPfad;
        /// <summary>
        /// Returns each existing gpg.exe among the two fixed install locations, 32-bit folder
        /// first, so the list has zero, one or two entries.
        /// </summary>
        internal static List<string> AlleGpgPfade()
        {
            List<string> pfade = new List<string>();
            string[] orte = {
                @"C:\Program Files (x86)\GnuPG\bin\gpg.exe",
                @"C:\Program Files\GnuPG\bin\gpg.exe" };
            foreach (string ort in orte)
            {
                if (File.Exists(ort))
                    pfade.Add(ort);
            }
            return pfade;
        }

        /// <summary>Kurzfassung der GnuPG-Version aus der ersten Zeile von "gpg --version".</summary>
        internal static string Version()
        {
            // Passes no input and no passphrase, and ignores the stderr text; a null or empty
            // result, for example when gpg is missing or times out, yields null.
            string ergebnis = Ausfuehren("--version", null, null, out string fehler);
            if (string.IsNullOrEmpty(ergebnis))
                return null;
            // Keeps only the first line and returns the text after its last space, so a first line
            // ending in "(GnuPG) 2.x.y" gives "2.x.y"; a line without spaces is returned whole.
            string vollzeile = ergebnis.Split('\n')[0].Trim();
            int letztesLeerzeichen = vollzeile.LastIndexOf(' ');
            return (letztesLeerzeichen >= 0) ? vollzeile.Substring(letztesLeerzeichen + 1) : vollzeile;
        }

        /// <summary>
        /// Condenses gpg output for log messages into at most five relevant lines joined by " | ".
        /// Status lines with the "[GNUPG:] " prefix count only if their keyword is one of the
        /// listed error keywords, plain "gpg:" lines always count, and all other lines are ignored.
        /// </summary>
        internal static string AntwortKurz(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return "(keine Antwort)";
            List<string> gefunden = new List<string>();
            foreach (string roh in status.Split('\n'))
            {
                string zeile = roh.Trim();
                if (zeile == "")
                    continue;
                if (zeile.StartsWith("[GNUPG:] "))
                {
                    // Drops the nine-character "[GNUPG:] " prefix; for "[GNUPG:] NO_SECKEY
                    // 0123456789ABCDEF" the keyword is NO_SECKEY and the kept text is "NO_SECKEY
                    // 0123456789ABCDEF".
                    string rest = zeile.Substring(9);
                    string schluessel = rest.Split(' ')[0];
                    if (schluessel == "ERROR" || schluessel == "FAILURE" ||
                        schluessel == "NO_SECKEY" || schluessel == "NO_PUBKEY" ||
                        schluessel == "BAD_PASSPHRASE" || schluessel == "MISSING_PASSPHRASE" ||
                        schluessel == "DECRYPTION_FAILED" || schluessel == "INV_RECP" ||
                        schluessel == "KEYEXPIRED" || schluessel == "KEYREVOKED")
                        gefunden.Add(rest);
                }
                else if (zeile.StartsWith("gpg:"))
                {
                    gefunden.Add(zeile);
                }
                // Stops after five entries so that long diagnostic output still gives a short log
                // line.
                if (gefunden.Count >= 5)
                    break;
            }
            // Separate placeholders tell an empty answer apart from output that held no error
            // line.
            return (gefunden.Count > 0) ? string.Join(" | ", gefunden) : "(keine Fehlerzeile)";
        }

        internal static string GpgPfad
        {
            get
            {
                // Only a null cache starts the search, so once a path is found it is not checked
                // again, even if the file later disappears.
                if (_gpgPfad == null)
                {
                    string[] orte = {
                        @"C:\Program Files (x86)\GnuPG\bin\gpg.exe",
                        @"C:\Program Files\GnuPG\bin\gpg.exe" };
                    foreach (string o in orte)
                    {
                        if (File.Exists(o))
                        {
                            _gpgPfad = o;
                            break;
                        }
                    }
                }
                return _gpgPfad;
            }
        }

        // ------------------------------------------------------------------
        // Schlüssel
        // ------------------------------------------------------------------
        internal static List<GeheimSchluessel> GeheimeSchluessel()
        {
            List<GeheimSchluessel> ergebnis = new List<GeheimSchluessel>();
            // In the colon-delimited listing, field 0 is the record type, field 4 the key ID and
            // field 9 the user ID. A null output (gpg missing, not started or timed out) returns
            // the empty list.
            string ausgabe = Ausfuehren("--batch --with-colons --list-secret-keys", null, null, out string fehler);
            if (ausgabe == null)
                return ergebnis;

            GeheimSchluessel aktuell = null;
            foreach (string zeile in ausgabe.Split('\n'))
            {
                string[] f = zeile.Split(':');
                // Lines with fewer than ten fields cannot carry a user ID in field 9 and are
                // skipped; this includes the trailing empty piece from the split.
                if (f.Length < 10)
                    continue;
                switch (f[0])
                {
                    // A "sec" record starts a new key, and the "ssb" and "uid" records that follow
                    // belong to it until the next "sec".
                    case "sec":
                        aktuell = new GeheimSchluessel { KeyId = f[4] };
                        aktuell.AlleKeyIds.Add(f[4]);
                        ergebnis.Add(aktuell);
                        break;
                    case "ssb":
                        // Subkey records that appear before any "sec" are ignored.
                        if (aktuell != null)
                            aktuell.AlleKeyIds.Add(f[4]);
                        break;
                    case "uid":
                        // Only the first user ID is kept; later "uid" records of the same key
                        // leave it unchanged.
                        if (aktuell != null && string.IsNullOrEmpty(aktuell.Benutzer))
                            aktuell.Benutzer = f[9];
                        break;
                }
            }
            return ergebnis;
        }

        /// <summary>Anzeigename eines Schlüssels aus seiner KeyID.</summary>
        internal static string SchluesselName(string keyId)
        {
            try
            {
                // The first "uid" record with a non-empty field 9 supplies the name; the colon
                // format writes a colon inside a user ID as \x3a, which is turned back into ':'.
                string ausgabe = Ausfuehren("--batch --with-colons --list-keys " + keyId, null, null, out string fehler);
                if (ausgabe != null)
                {
                    foreach (string zeile in ausgabe.Split('\n'))
                    {
                        string[] f = zeile.Split(':');
                        if (f.Length > 9 && f[0] == "uid" && f[9] != "")
                            return f[9].Replace("\\x3a", ":");
                    }
                }
            }
            catch
            {
            }
            // Also returned when gpg fails, throws, or lists no user ID with a name.
            return "unbekannter Schlüssel";
        }

        /// <summary>Liest aus den verschlüsselten Daten, an welche Schlüssel sie gehen.</summary>
        internal static List<string> EmpfaengerKeyIds(byte[] verschluesselt)
        {
            List<string> ids = new List<string>();
            // The data reach gpg as a temporary file that Ausfuehren appends; pinentry-mode cancel
            // means listing the packets never stops at a passphrase prompt.
            string ausgabe = Ausfuehren("--batch --pinentry-mode cancel --list-packets", verschluesselt, null, out string fehler);
            if (ausgabe == null)
                return ids;
            // Takes the 16 hex digits after each "keyid", upper-cases them and adds each ID once,
            // in order of first appearance, so "keyid 0123456789abcdef" and a later "keyid
            // 0123456789ABCDEF" give one entry.
            foreach (System.Text.RegularExpressions.Match m in
                     System.Text.RegularExpressions.Regex.Matches(ausgabe, @"keyid\s+([0-9A-Fa-f]{16})"))
            {
                string id = m.Groups[1].Value.ToUpperInvariant();
                if (!ids.Contains(id))
                    ids.Add(id);
            }
            return ids;
        }

        /// <summary>Prüft, ob für diese Adresse ein öffentlicher Schlüssel im Schlüsselbund ist.</summary>
        internal static bool OeffentlicherSchluesselVorhanden(string adresse)
        {
            // Returns false without starting a process when gpg is missing or the address is
            // blank.
            if (GpgPfad == null || string.IsNullOrWhiteSpace(adresse))
                return false;
            string ausgabe = Ausfuehren("--batch --with-colons --list-keys " + AlsArgument(adresse), null, null, out string fehler);
            // AlsArgument makes the address a single argument. Because && binds tighter than ||,
            // the test reads as (non-null and containing a line that starts with "pub:" after a
            // newline) or (non-null and starting with "pub:"), so a "pub:" record at any line
            // start counts.
            return ausgabe != null && ausgabe.Contains("\npub:") || (ausgabe != null && ausgabe.StartsWith("pub:"));
        }

        /// <summary>
        /// Verschlüsselt Bytes für die angegebenen Adressen (mit ASCII-Panzerung, --armor).
        /// Liefert null, wenn für eine Adresse kein öffentlicher Schlüssel vorhanden ist, keine Adresse
        /// übrig bleibt oder das Verschlüsseln scheitert.
        /// </summary>
        internal static byte[] Verschluesseln(byte[] klartext, IEnumerable<string> empfaenger, out List<string> fehlende)
        {
            // fehlende is filled even when the method returns null, so the caller learns which
            // addresses lacked a key; each missing address appears once.
            fehlende = new List<string>();
            List<string> vorhanden = new List<string>();
            // Starts one gpg process per address to check for a public key before any encryption
            // happens.
            foreach (string adresse in empfaenger)
            {
                if (string.IsNullOrWhiteSpace(adresse))
                    continue;
                if (OeffentlicherSchluesselVorhanden(adresse))
                    vorhanden.Add(adresse);
                else if (!fehlende.Contains(adresse))
                    fehlende.Add(adresse);
            }
            // A single address without a key stops encryption for all of them, so output exists
            // only when every address has a key.
            if (fehlende.Count > 0)
                return null;
            if (vorhanden.Count == 0)
                return null;

            // GetTempFileName creates both files; the output file is deleted again so that its
            // existence after the run shows that gpg wrote it.
            string eingabe = Path.GetTempFileName();
            string datei = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(eingabe, klartext);
                File.Delete(datei);
                // --yes lets gpg overwrite without asking, --trust-model always makes it use the
                // listed keys without a trust check, and --armor gives ASCII output; each address
                // becomes its own --recipient option.
                var sb = new StringBuilder("--batch --yes --trust-model always --armor ");
                foreach (string adresse in vorhanden)
                    sb.Append("--recipient ").Append(AlsArgument(adresse)).Append(" ");
                sb.Append("--output \"").Append(datei).Append("\" --encrypt \"").Append(eingabe).Append("\"");
                Ausfuehren(sb.ToString(), null, null, out string fehler);
                // Success is judged from a non-empty output file, not from gpg's exit code, which
                // Ausfuehren does not report.
                if (File.Exists(datei) && new FileInfo(datei).Length > 0)
                    return File.ReadAllBytes(datei);
                Protokoll.Schreiben("FEHLER beim Verschlüsseln. GnuPG meldet: " + AntwortKurz(fehler));
                return null;
            }
            finally
            {
                // Removes both temporary files whether encryption succeeded, failed or threw;
                // errors while deleting are ignored.
                try { File.Delete(eingabe); } catch { }
                try { File.Delete(datei); } catch { }
            }
        }

        /// <summary>
        /// Decrypts with the given passphrase and sorts a failure into wrong passphrase, missing
        /// private key or other error.
        /// </summary>
        internal static GpgErgebnis Entschluesseln(byte[] daten, string kennwort)
        {
            GpgErgebnis erg = new GpgErgebnis();
            if (GpgPfad == null)
            {
                erg.Fehlertext = "GnuPG (Gpg4win) wurde nicht gefunden.";
                return erg;
            }

            string eingabe = Path.GetTempFileName();
            string datei = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(eingabe, daten);
                File.Delete(datei);

                // The passphrase comes on stdin (--passphrase-fd 0, with loopback pinentry so no
                // dialog opens) and machine-readable status lines go to stderr (--status-fd 2),
                // which is why the checks below search fehlerAusgabe for status keywords.
                string argumente = "--batch --yes --pinentry-mode loopback --passphrase-fd 0 --status-fd 2 "
                                   + "--output \"" + datei + "\" --decrypt \"" + eingabe + "\"";
                string fehlerAusgabe;
                Ausfuehren(argumente, null, kennwort, out fehlerAusgabe);

                // An output file alone is not enough: decryption counts only when gpg also
                // reported DECRYPTION_OKAY, so an output file without that status is treated as a
                // failure.
                if (File.Exists(datei) && fehlerAusgabe != null && fehlerAusgabe.Contains("DECRYPTION_OKAY"))
                {
                    erg.Erfolg = true;
                    erg.Daten = File.ReadAllBytes(datei);
                }
                else
                {
                    // A timeout or a failed start leaves fehlerAusgabe null; the empty string lets
                    // the keyword checks run and ends in the generic error branch.
                    fehlerAusgabe = fehlerAusgabe ?? "";
                    string grund = fehlerAusgabe.Contains("BAD_PASSPHRASE") ? "BAD_PASSPHRASE"
                        : fehlerAusgabe.Contains("MISSING_PASSPHRASE") ? "MISSING_PASSPHRASE"
                        : fehlerAusgabe.Contains("NO_SECKEY") ? "NO_SECKEY" : "?";
                    Protokoll.Schreiben("Entschlüsselungsversuch ohne Erfolg (" + grund
                                        + "). GnuPG meldet: " + AntwortKurz(fehlerAusgabe));
                    // gpg 2.2 reports a wrong passphrase for a private key only as error code 11
                    // (GPG_ERR_BAD_PASSPHRASE) of "pkdecrypt_failed", without a BAD_PASSPHRASE line.
                    var pkFehler = System.Text.RegularExpressions.Regex.Match(fehlerAusgabe, @"ERROR pkdecrypt_failed (\d+)");
                    // Only the low 16 bits hold the error code, so a reported value such as
                    // 67108875 (0x0400000B) masks to 11 and is treated as a wrong passphrase.
                    bool pkKennwort = pkFehler.Success && (long.Parse(pkFehler.Groups[1].Value) & 0xFFFF) == 11;
                    // The wrong-passphrase check comes before NO_SECKEY, so output that contains
                    // both is reported as a wrong passphrase.
                    if (fehlerAusgabe.Contains("BAD_PASSPHRASE") || fehlerAusgabe.Contains("MISSING_PASSPHRASE") || pkKennwort)
                    {
                        erg.FalschesKennwort = true;
                        erg.Fehlertext = "Das Kennwort ist falsch.";
                    }
                    else if (fehlerAusgabe.Contains("NO_SECKEY"))
                    {
                        erg.KeinSchluessel = true;
                        erg.Fehlertext = "Der passende private Schlüssel ist auf diesem Rechner nicht vorhanden.";
                    }
                    else
                    {
                        erg.Fehlertext = "Entschlüsselung fehlgeschlagen (Einzelheiten im Protokoll).";
                        // Writes the full status text to the log as one line, with carriage
                        // returns turned into spaces and newlines into " | ".
                        Protokoll.Schreiben("GnuPG-Status: " + fehlerAusgabe.Replace("\r", " ").Replace("\n", " | "));
                    }
                }
                return erg;
            }
            finally
            {
                try { File.Delete(eingabe); } catch { }
                try { File.Delete(datei); } catch { }
            }
        }

        /// <summary>Setzt einen Wert so in Anführungszeichen, dass er als ein einziges Argument ankommt.</summary>
        private static string AlsArgument(string wert)
        {
            // Quotes for the Windows command line, where backslashes are literal except before a
            // quote or the closing quote. For a\"b (a, backslash, quote, b) the result is
            // "a\\\"b", three backslashes before the quote; for C:\dir\ the trailing backslash is
            // doubled, giving "C:\dir\\".
            StringBuilder sb = new StringBuilder("\"");
            int rueckstriche = 0;
            foreach (char c in wert)
            {
                if (c == '\\')
                {
                    rueckstriche++;
                    continue;
                }
                // A quote gets 2n+1 backslashes for n pending ones: 2n stand for the backslashes
                // themselves and one escapes the quote.
                if (c == '"')
                    sb.Append('\\', rueckstriche * 2 + 1);
                else
                    sb.Append('\\', rueckstriche);
                rueckstriche = 0;
                sb.Append(c);
            }
            // Pending backslashes at the end are doubled so that they do not escape the closing
            // quote.
            sb.Append('\\', rueckstriche * 2).Append('"');
            return sb.ToString();
        }

        /// <summary>Startet gpg.exe, schreibt optional Daten hinein (als Datei) und gibt die Ausgabe zurück.</summary>
        private static string Ausfuehren(string argumente, byte[] eingabeDaten, string kennwortZeile, out string fehlerAusgabe)
        {
            // Returns stdout as text, or null when gpg is missing, times out or cannot be started;
            // in those cases fehlerAusgabe stays null.
            fehlerAusgabe = null;
            if (GpgPfad == null)
                return null;

            string eingabeDatei = null;
            try
            {
                // Input data travel as a quoted temporary file path appended after all other
                // arguments, so the caller's argument string must end where gpg expects the file
                // name.
                if (eingabeDaten != null)
                {
                    eingabeDatei = Path.GetTempFileName();
                    File.WriteAllBytes(eingabeDatei, eingabeDaten);
                    argumente = argumente + " \"" + eingabeDatei + "\"";
                }

                // No shell and no window are used; all three streams are redirected and both
                // outputs are decoded as UTF-8.
                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = GpgPfad,
                    Arguments = argumente,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
                using (Process prozess = Process.Start(info))
                {
                    // Ausgaben nebenher lesen, damit nichts hängenbleibt
                    System.Threading.Tasks.Task<string> ausgabe = prozess.StandardOutput.ReadToEndAsync();
                    System.Threading.Tasks.Task<string> fehler = prozess.StandardError.ReadToEndAsync();
                    // The passphrase is sent as the only stdin line, which matches --passphrase-fd
                    // 0. stdin is always closed, so gpg never waits for more input. It goes out as
                    // UTF-8 bytes, as gpg expects; StandardInput would use the console code page.
                    if (kennwortZeile != null)
                    {
                        // new UTF8Encoding(false) writes no byte order mark, so no extra bytes
                        // come before the passphrase.
                        byte[] zeile = new UTF8Encoding(false).GetBytes(kennwortZeile + prozess.StandardInput.NewLine);
                        prozess.StandardInput.BaseStream.Write(zeile, 0, zeile.Length);
                        prozess.StandardInput.Flush();
                    }
                    prozess.StandardInput.Close();
                    // Waits up to 60 seconds; on timeout the process is killed and null is
                    // returned, so a hanging gpg blocks the caller for no longer than that.
                    if (!prozess.WaitForExit(60000))
                    {
                        try { prozess.Kill(); } catch { }
                        Protokoll.Schreiben("FEHLER: gpg.exe (" + GpgPfad + ") hat nicht innerhalb von 60 Sekunden geantwortet.");
                        return null;
                    }
                    // After exit, Result waits until the reads started earlier have collected all
                    // the output.
                    fehlerAusgabe = fehler.Result;
                    return ausgabe.Result;
                }
            }
            catch (Exception e)
            {
                // Any exception while writing the input file or starting the process is logged and
                // becomes null instead of reaching the caller.
                Protokoll.Schreiben("FEHLER beim Aufruf von gpg.exe (" + GpgPfad + "): " + e.Message);
                return null;
            }
            finally
            {
                // The input temporary file is removed on every path, including timeout and
                // exception.
                if (eingabeDatei != null)
                {
                    try { File.Delete(eingabeDatei); } catch { }
                }
            }
        }
    }
}
