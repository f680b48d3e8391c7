using System;
using System.Collections.Generic;
using System.IO;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace ElveVo
{
    /// <summary>
    /// Wer ein geteiltes Postfach automatisch entschlüsseln darf.
    ///
    /// Die Rangfolge steht in einer Datei auf einem Freigabeordner, eine Zeile pro Postfach.
    /// Steht ein Postfach nicht darin, darf jeder automatisch entschlüsseln.
    /// </summary>
    internal static class Zustaendigkeit
    {
        private class Eintrag
        {
            internal string Postfach;
            internal List<string> Reihenfolge = new List<string>();
        }

        private static List<Eintrag> _eintraege = new List<Eintrag>();
        private static DateTime _dateiStand = DateTime.MinValue;

        // Wie alt ein Lebenszeichen sein darf, bis der Vertreter übernimmt.
        private const int AbwesendNachMinuten = 10;

        /// <summary>SMTP-Adresse des eigenen Postfachs.</summary>
        internal static string MeineAdresse { get; set; }

        // Die Adresse zu einer Postfach-ID ändert sich für die Dauer des Programms nicht
        // und wird daher zwischengespeichert.
        private static readonly Dictionary<string, string> _postfachAdresse =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null in the settings is treated as empty; an empty path disables the ranking entirely.
        /// </summary>
        private static string Pfad { get { return (Einstellungen.Aktuell.ZustaendigkeitPfad ?? "").Trim(); } }

        /// <summary>
        /// Der Ordner der Lebenszeichen – neben der Zuständigkeitsdatei auf dem Freigabelaufwerk.
        ///
        /// Man schreibt nur die eigene Datei und liest alle anderen.
        /// </summary>
        private static string LebenszeichenOrdner
        {
            get
            {
                string pfad = Pfad;
                if (pfad == "") return null;
                string ordner = Path.GetDirectoryName(pfad);
                // A bare file name has no directory, so no heartbeat folder exists then.
                return string.IsNullOrEmpty(ordner) ? null : Path.Combine(ordner, "Lebenszeichen");
            }
        }

        internal static void Aktualisieren()
        {
            string pfad = Pfad;
            try
            {
                // A missing file clears the list, so every mailbox falls back to "anyone may
                // decrypt", and its timestamp is forgotten, so the file is read again once back.
                if (pfad == "" || !File.Exists(pfad))
                {
                    _eintraege = new List<Eintrag>();
                    _dateiStand = DateTime.MinValue;
                    _geladenerPfad = pfad;
                    return;
                }
                // Nur neu einlesen, wenn die Datei sich tatsächlich geändert hat.
                DateTime stand = File.GetLastWriteTimeUtc(pfad);
                // Skips reading only when both timestamp and path match the last load.
                if (stand == _dateiStand && pfad == _geladenerPfad) return;

                var liste = new List<Eintrag>();
                foreach (string roh in File.ReadAllLines(pfad))
                {
                    string zeile = roh.Trim();
                    // Blank lines and lines starting with # are comments. Format: mailbox;ranked
                    // addresses[;more addresses], addresses comma-separated.
                    if (zeile == "" || zeile.StartsWith("#")) continue;
                    string[] teile = zeile.Split(';');
                    if (teile.Length < 2) continue;
                    var e = new Eintrag { Postfach = teile[0].Trim() };
                    AdressenAnhaengen(e.Reihenfolge, teile[1]);
                    // A third field appends after the second, keeping rank order; fields past the
                    // third are ignored.
                    if (teile.Length > 2) AdressenAnhaengen(e.Reihenfolge, teile[2]);
                    // Lines without a mailbox or without any address are dropped.
                    if (e.Postfach != "" && e.Reihenfolge.Count > 0) liste.Add(e);
                }
                _eintraege = liste;
                _dateiStand = stand;
                _geladenerPfad = pfad;
                Protokoll.Schreiben("Zuständigkeiten gelesen: " + liste.Count + " geteilte Postfächer.");
            }
            catch (Exception e)
            {
                // On a read error the previous list stays in force.
                Protokoll.Schreiben("Hinweis: Zuständigkeitsdatei nicht lesbar: " + e.Message);
            }
        }

        private static void AdressenAnhaengen(List<string> ziel, string text)
        {
            foreach (string roh in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string a = roh.Trim().ToLowerInvariant();
                // Lower-cased and de-duplicated, keeping the first position of each address.
                if (a != "" && !ziel.Contains(a)) ziel.Add(a);
            }
        }

        /// <summary>
        /// Setzt den eigenen Zeitstempel im Ordner der Lebenszeichen.
        ///
        /// Veraltet der Stempel, weil das Programm nicht mehr läuft, übernimmt der Vertreter.
        /// Die Datei enthält den Zeitstempel und den Rechnernamen.
        /// </summary>
        internal static void LebenszeichenSchreiben()
        {
            string ordner = LebenszeichenOrdner;
            if (ordner == null || string.IsNullOrEmpty(MeineAdresse)) return;
            try
            {
                Directory.CreateDirectory(ordner);
                string datei = Path.Combine(ordner, Dateiname(MeineAdresse));
                // Round-trip "o" format keeps the UTC kind so readers can parse it back exactly.
                File.WriteAllText(datei, DateTime.UtcNow.ToString("o") + Environment.NewLine
                                       + Environment.MachineName);
            }
            catch (Exception e)
            {
                Protokoll.Schreiben("Hinweis: Lebenszeichen konnte nicht geschrieben werden: " + e.Message);
            }
        }

        private static string Dateiname(string adresse)
        {
            string roh = adresse.Trim().ToLowerInvariant();
            // Maps characters not allowed in file names to '_', so writer and reader derive the
            // same name.
            foreach (char z in Path.GetInvalidFileNameChars()) roh = roh.Replace(z, '_');
            return roh + ".txt";
        }

        private static bool IstAnwesend(string adresse)
        {
            // Die eigene gilt immer – sonst schriebe man das Lebenszeichen erst nach der Prüfung.
            if (string.Equals(adresse, (MeineAdresse ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                return true;

            string ordner = LebenszeichenOrdner;
            if (ordner == null) return false;
            try
            {
                string datei = Path.Combine(ordner, Dateiname(adresse));
                if (!File.Exists(datei)) return false;

                // Der Zeitstempel steht im Inhalt; das Datum der Datei gilt nur als Rückfall.
                DateTime stand;
                // An empty file makes [0] throw, which the catch turns into "absent".
                string inhalt = File.ReadAllLines(datei)[0].Trim();
                if (!DateTime.TryParse(inhalt, null, System.Globalization.DateTimeStyles.RoundtripKind, out stand))
                    stand = File.GetLastWriteTimeUtc(datei).ToUniversalTime();
                else
                    stand = stand.ToUniversalTime();

                // Present only if the stamp is under 10 minutes old; a stamp from the future also
                // counts as present.
                return (DateTime.UtcNow - stand) < TimeSpan.FromMinutes(AbwesendNachMinuten);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>SMTP-Adresse zu einem Postfach. Exchange liefert die Empfängeradresse als X.500.</summary>
        internal static string PostfachAdresse(Outlook.Store postfach)
        {
            if (postfach == null) return "";

            // Aus dem Zwischenspeicher.
            string id = "";
            // StoreID can throw on some stores; then the cache is skipped.
            try { id = postfach.StoreID; } catch { }
            string merk;
            if (id != "" && _postfachAdresse.TryGetValue(id, out merk)) return merk;

            string adresse = "";
            try
            {
                // Reads the store's mailbox owner entry ID as binary, turned into the hex string
                // GetAddressEntryFromID expects.
                object eid = postfach.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x661B0102");
                string binaer = postfach.PropertyAccessor.BinaryToString(eid);
                Outlook.AddressEntry eintrag = postfach.Session.GetAddressEntryFromID(binaer);
                Outlook.ExchangeUser benutzer = eintrag == null ? null : eintrag.GetExchangeUser();
                if (benutzer != null && !string.IsNullOrEmpty(benutzer.PrimarySmtpAddress))
                    adresse = benutzer.PrimarySmtpAddress;
                else if (eintrag != null && (eintrag.Address ?? "").Contains("@"))
                    adresse = eintrag.Address;
            }
            catch { }
            adresse = adresse.Trim().ToLowerInvariant();
            // The result is cached even when empty, so a failed lookup is not retried for that
            // store.
            if (id != "") _postfachAdresse[id] = adresse;
            return adresse;
        }

        /// <summary>
        /// Darf diese Instanz das Postfach automatisch entschlüsseln?
        /// Steht das Postfach nicht in der Datei, darf jede Instanz.
        /// </summary>
        internal static bool DarfAutomatisch(Outlook.Store postfach, out bool eingetragen)
        {
            eingetragen = false;
            string adresse = PostfachAdresse(postfach);
            string eigene = (MeineAdresse ?? "").Trim().ToLowerInvariant();

            // Im eigenen Postfach entschlüsselt man immer – das Postfach ist ja das eigene.
            if (adresse != "" && adresse == eigene) return true;

            string name = "";
            try { name = postfach.DisplayName ?? ""; } catch { }

            Eintrag e = null;
            foreach (Eintrag x in _eintraege)
                if (adresse != "" && string.Equals(x.Postfach, adresse, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.Postfach, name, StringComparison.OrdinalIgnoreCase))
                { e = x; break; }

            // Not listed: allowed, and eingetragen stays false.
            if (e == null) return true;
            eingetragen = true;

            // Der erste aus der Rangfolge, der anwesend ist.
            string zustaendig = null;
            // Reihenfolge is already lower-case, matching the lower-cased own address below.
            foreach (string a in e.Reihenfolge)
                if (IstAnwesend(a)) { zustaendig = a; break; }

            // Niemand aus der Rangfolge da: dann entschlüsselt jeder, damit die Mail überhaupt
            // gelesen werden kann.
            if (zustaendig == null) eingetragen = false;
            bool ich = zustaendig != null && zustaendig == eigene;

            // Die Entscheidung auch protokollieren, sie entscheidet darüber, wer eine Mail nicht sieht.
            string letzte;
            string jetzig = ich ? "ich" : (zustaendig != null ? zustaendig : "niemand");
            // Logged only when the outcome for this mailbox changes, not on every call.
            if (!_letzteEntscheidung.TryGetValue(e.Postfach, out letzte) || letzte != jetzig)
            {
                _letzteEntscheidung[e.Postfach] = jetzig;
                Protokoll.Schreiben("Zuständigkeit " + e.Postfach + ": " + (ich
                    ? "wird von mir entschlüsselt."
                    : (zustaendig != null ? "entschlüsselt " + zustaendig + "." : "niemand aus der Liste ist angemeldet, alle entschlüsseln mit Wartezeit.")));
            }
            // Allowed when this instance is first present in rank, or when nobody in the list is
            // present.
            return ich || zustaendig == null;
        }

        private static readonly Dictionary<string, string> _letzteEntscheidung =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Der Pfad, zu dem _eintraege gehört. Ändert sich die Einstellung unter demselben
        // Dateizeitstempel, darf Aktualisieren() nicht den Stand des alten Pfads wiederverwenden.
        private static string _geladenerPfad;
    }
}
