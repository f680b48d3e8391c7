/*
 * Decides whether the add-in may work by checking a license key against a license server. The key
 * is taken from the settings, then from the registry, and is otherwise requested in a dialog. The
 * result is kept in the static Aktiv and Meldung properties. Each accepted server reply writes a
 * UTC timestamp to a local file. When the server cannot be reached, a success recorded within the
 * last 14 days keeps the add-in active.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;

namespace ElveVo
{
    /// <summary>
    /// Lizenzprüfung beim Lizenzserver. Ist der Server nicht erreichbar, gilt 14 Tage lang der letzte
    /// erfolgreiche Aufruf, danach ist das Add-in gesperrt.
    /// </summary>
    internal static class Lizenz
    {
        private const string ServerUrl = "https://pgp.hersteller.example";
        private const int GnadenfristTage = 14;

        /// <summary>
        /// The path is rebuilt on every access: LocalApplicationData\ElveVo\lizenz.dat.
        /// </summary>
        private static string ErfolgsDatei => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElveVo", "lizenz.dat");

        /// <summary>Aktiv ist bis zur ersten Prüfung true.</summary>
        internal static bool Aktiv { get; private set; } = true;
        internal static string Meldung { get; private set; } = "";

        /// <summary>
        /// Prüft den Lizenzschlüssel beim Lizenzserver. Fehlt er in Einstellungen und Registry, wird er erfragt;
        /// bricht der Benutzer ab, ist das Add-in gesperrt.
        /// </summary>
        internal static void Pruefen(string email)
        {
            // Order of sources: settings first, then HKLM. A key found in the registry is not
            // copied into the settings.
            var einst = Einstellungen.Aktuell;
            string schluessel = (einst.Lizenzschluessel ?? "").Trim();
            if (schluessel == "")
                schluessel = SchluesselAusRegistry();

            if (schluessel == "")
            {
                SchluesselErfragenUndPruefen(email, einst);
                return;
            }
            PruefeBeimServer(schluessel, email);
        }

        private static void SchluesselErfragenUndPruefen(string email, Einstellungen einst)
        {
            using (var dlg = new LizenzDialog())
            {
                // A cancelled dialog and an empty entry both lead to the locked state without
                // contacting the server.
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrWhiteSpace(dlg.Schluessel))
                {
                    Aktiv = false;
                    Meldung = "Ohne Lizenzschlüssel kann MailPGP nicht arbeiten. Bitte IT-Mirilin kontaktieren: info@hersteller.example";
                    Protokoll.Schreiben("Lizenz: Schlüssel-Eingabe abgebrochen – gesperrt.");
                    return;
                }
                string schluessel = dlg.Schluessel.Trim();
                PruefeBeimServer(schluessel, email);
                // Aktiv is also true when the server is unreachable but the grace period still
                // applies, so in that case the key is stored as well.
                if (Aktiv)
                {
                    einst.Lizenzschluessel = schluessel;
                    einst.Speichern();
                    Protokoll.Schreiben("Lizenz: neuer Schlüssel gespeichert.");
                }
            }
        }

        private static void PruefeBeimServer(string schluessel, string email)
        {
            try
            {
                // A LizenzServerUrl in the settings overrides the built-in server. Trailing
                // slashes are trimmed before "/api/aktivieren" is appended.
                string server = string.IsNullOrWhiteSpace(Einstellungen.Aktuell.LizenzServerUrl) ? ServerUrl : Einstellungen.Aktuell.LizenzServerUrl;
                string antwort = Anfrage(server.TrimEnd('/') + "/api/aktivieren", schluessel, email);
                // A plain substring test on the raw reply, with no JSON parsing. Any other reply,
                // including null, counts as a rejection.
                if (antwort != null && antwort.Contains("\"ok\":true"))
                {
                    Aktiv = true;
                    ErfolgMerken();
                    Meldung = "";
                    Protokoll.Schreiben("Lizenz: geprüft und aktiv (" + email + ").");
                }
                else
                {
                    Aktiv = false;
                    // Shows the server's "meldung" text if present, otherwise a fixed message.
                    Meldung = TextAus(antwort, "meldung") ?? "Keine gültige Lizenz. Bitte IT-Mirilin kontaktieren.";
                    Protokoll.Schreiben("Lizenz: ABGELEHNT – " + Meldung);
                }
            }
            catch (Exception e)
            {
                var letzter = LetzterErfolg();
                // For example, a last success 10 days ago keeps the add-in active, while 15 days
                // ago, or no readable timestamp file, locks it.
                if (letzter.HasValue && (DateTime.UtcNow - letzter.Value).TotalDays <= GnadenfristTage)
                {
                    Aktiv = true;
                    Protokoll.Schreiben("Lizenz: Server nicht erreichbar, Gnadenfrist aktiv (" + e.Message + ").");
                }
                else
                {
                    Aktiv = false;
                    Meldung = "Der Lizenzserver ist nicht erreichbar und die Gnadenfrist ist abgelaufen. " +
                              "Bitte Internetverbindung prüfen oder IT-Mirilin kontaktieren.";
                    Protokoll.Schreiben("Lizenz: nicht erreichbar, keine Gnadenfrist mehr (" + e.Message + ").");
                }
            }
        }

        private static string Anfrage(string url, string lizenz, string email)
        {
            string rechner = Environment.MachineName;
            // Builds the JSON body by hand. Every value passes through Schuetzen so that quotes
            // and backslashes cannot break the string literals.
            string rumpf = "{" +
                "\"lizenz\":\"" + Schuetzen(lizenz) + "\"," +
                "\"email\":\"" + Schuetzen(email) + "\"," +
                "\"rechner\":\"" + Schuetzen(rechner) + "\"" +
                "}";
            byte[] daten = Encoding.UTF8.GetBytes(rumpf);

            // ServicePointManager is process-wide, so this setting also applies to later requests
            // elsewhere in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json";
            // 15000 ms, that is 15 seconds, for obtaining the request stream and the response.
            req.Timeout = 15000;
            req.ContentLength = daten.Length;
            using (var strom = req.GetRequestStream())
                strom.Write(daten, 0, daten.Length);
            using (var antwort = (HttpWebResponse)req.GetResponse())
            using (var leser = new StreamReader(antwort.GetResponseStream()))
                return leser.ReadToEnd();
        }

        private static void ErfolgMerken()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ErfolgsDatei));
                // The round-trip "o" format keeps the UTC kind so that LetzterErfolg can read it
                // back exactly.
                File.WriteAllText(ErfolgsDatei, DateTime.UtcNow.ToString("o"));
            }
            catch { /* Merken ist Komfort, kein Muss */ }
        }

        private static DateTime? LetzterErfolg()
        {
            try
            {
                // RoundtripKind restores the UTC kind written by ErfolgMerken. A missing,
                // unreadable or unparsable file gives null.
                if (File.Exists(ErfolgsDatei) && DateTime.TryParse(File.ReadAllText(ErfolgsDatei),
                    null, DateTimeStyles.RoundtripKind, out var dt))
                    return dt.ToUniversalTime();
            }
            catch { }
            return null;
        }

        /// <summary>Liest den Lizenzschlüssel aus HKLM\SOFTWARE\ElveVo oder der 32-bit-Ansicht (WOW6432Node).</summary>
        private static string SchluesselAusRegistry()
        {
            foreach (string sicht in new[] { "SOFTWARE\\ElveVo", "SOFTWARE\\WOW6432Node\\ElveVo" })
            {
                try
                {
                    // OpenSubKey returns null for a missing key, which the ?. operator turns into
                    // a null value.
                    using (var key = Registry.LocalMachine.OpenSubKey(sicht))
                    {
                        var wert = key?.GetValue("Lizenzschluessel") as string;
                        if (!string.IsNullOrWhiteSpace(wert)) return wert.Trim();
                    }
                }
                catch { /* Sicht nicht vorhanden – weiter probieren */ }
            }
            return "";
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped. In the other order the backslash
        /// added for a quote would be doubled too. Example: a"b becomes a\"b.
        /// </summary>
        private static string Schuetzen(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

        /// <summary>Zieht einen einfachen String-Wert aus der (flachen) Server-Antwort; bewusst ohne JSON-Bibliothek.</summary>
        private static string TextAus(string json, string feld)
        {
            if (json == null) return null;
            string muster = "\"" + feld + "\":\"";
            int a = json.IndexOf(muster, StringComparison.Ordinal);
            if (a < 0) return null;
            a += muster.Length;
            int e = json.IndexOf('"', a);
            // Returns the text up to the next quote. For {"meldung":"x"} and feld "meldung" that
            // is "x". An empty value gives null, so the caller uses its fallback message.
            return e > a ? json.Substring(a, e - a) : null;
        }
    }
}
