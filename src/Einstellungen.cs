/*
 * Loads, caches and saves the per-user settings as JSON, and answers the two questions the send
 * path asks about each recipient: must the address be encrypted, and which key should be used.
 * Aktuell loads the settings once on first use, and Speichern replaces that cached instance after
 * a successful write. Every rule query merges the optional central rule file with the local rules.
 * The central file is read again on each call, and a local rule overrides a central one that
 * normalises to the same pattern. Read and write failures are logged, not thrown, so callers still
 * get a usable object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ElveVo
{
    /// <summary>
    /// Sende-Regel und persönliche Einstellungen (%LocalAppData%\ElveVo\einstellungen.json).
    /// </summary>
    [DataContract]
    public class SendeRegel
    {
        /// <summary>
        /// The pattern may be a full address or a domain, optionally prefixed with "*@" or "@"; it
        /// is compared only through Normalisieren.
        /// </summary>
        [DataMember(Name = "muster")] public string Muster { get; set; }
        [DataMember(Name = "verschluesseln")] public bool Verschluesseln { get; set; }
        // Schlüssel, der für diese Adresse/Domain verwendet wird.
        [DataMember(Name = "schluessel", EmitDefaultValue = false)] public string Schluessel { get; set; }

        // Muster vergleichbar machen: Kleinschreibung, führendes "*@" bzw. "@" entfernen.
        internal static string Normalisieren(string muster)
        {
            // Null becomes empty. For example, " *@Example.ORG " becomes "example.org", and
            // "@example.org" and "example.org" give the same result, so all three forms match the
            // same domain.
            string m = (muster ?? "").Trim().ToLowerInvariant();
            if (m.StartsWith("*@")) { m = m.Substring(2); }
            else if (m.StartsWith("@")) { m = m.Substring(1); }
            // Trimmed again because whitespace after the prefix, as in "@ example.org", would
            // otherwise stay in the result.
            return m.Trim();
        }
    }

    [DataContract]
    public class Einstellungen
    {
        /// <summary>
        /// Cached instance returned by Aktuell; it stays null until the first access or the first
        /// successful save.
        /// </summary>
        private static Einstellungen _aktuell;

        // Pfad zur zentralen Regeldatei, leer = deaktiviert
        [DataMember(Name = "zentralerRegelPfad")] public string ZentralerRegelPfad { get; set; }
        [DataMember(Name = "zustaendigkeitPfad", EmitDefaultValue = false)] public string ZustaendigkeitPfad { get; set; }
        [DataMember(Name = "lokaleRegeln")] public List<SendeRegel> LokaleRegeln { get; set; }
        [DataMember(Name = "originalAlsSicherung")] public bool OriginalAlsSicherung { get; set; }
        [DataMember(Name = "originalErsetzen")] public bool OriginalErsetzen { get; set; }

        [DataMember(Name = "lizenzServerUrl")] public string LizenzServerUrl { get; set; }
        [DataMember(Name = "updateServerUrl")] public string UpdateServerUrl { get; set; }
        [DataMember(Name = "lizenzschluessel")] public string Lizenzschluessel { get; set; }
        // Eigener Schlüssel bzw. Adresse für gesendete verschlüsselte Mails.
        // Leer = ermittelte Absenderadresse.
        [DataMember(Name = "gesendetSchluessel")] public string GesendetSchluessel { get; set; }

        /// <summary>
        /// DataContractJsonSerializer does not run this constructor when reading. These defaults
        /// only apply to new objects; Laden replaces a list missing from the file with an empty one.
        /// </summary>
        public Einstellungen()
        {
            LokaleRegeln = new List<SendeRegel>();
            OriginalAlsSicherung = true;
            OriginalErsetzen = true;
        }

        private static string Dateipfad
        {
            get
            {
                // Recomputed on every access; the file sits under LocalApplicationData, so the
                // settings belong to one user on one machine.
                string ordner = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ElveVo");
                return Path.Combine(ordner, "einstellungen.json");
            }
        }

        public static Einstellungen Aktuell
        {
            get
            {
                // Only the first access reads the file; later changes on disk are not seen, and
                // only Speichern replaces the cached object.
                if (_aktuell == null) { _aktuell = Laden(); }
                return _aktuell;
            }
        }

        public static Einstellungen Laden()
        {
            try
            {
                // A missing file is not an error: the code falls through to fresh defaults without
                // logging anything.
                if (File.Exists(Dateipfad))
                {
                    byte[] block = File.ReadAllBytes(Dateipfad);
                    var serializer = new DataContractJsonSerializer(typeof(Einstellungen));
                    using (var eingang = new MemoryStream(block))
                    {
                        var gelesen = (Einstellungen)serializer.ReadObject(eingang);
                        if (gelesen.LokaleRegeln == null) { gelesen.LokaleRegeln = new List<SendeRegel>(); }
                        return gelesen;
                    }
                }
            }
            catch (Exception ex)
            {
                // An unreadable or malformed file is logged and replaced by defaults; a later
                // Speichern then writes those defaults over the file.
                Protokoll.Schreiben("Hinweis: Einstellungen konnten nicht gelesen werden: " + ex.Message);
            }
            return new Einstellungen();
        }

        public void Speichern()
        {
            try
            {
                // Creates the ElveVo folder on the first save; if the folder already exists this
                // does nothing.
                Directory.CreateDirectory(Path.GetDirectoryName(Dateipfad));
                var serializer = new DataContractJsonSerializer(typeof(Einstellungen));
                using (var ausgang = new MemoryStream())
                {
                    // Serialising into memory first means an exception here leaves the existing
                    // file untouched, because nothing has been written yet.
                    serializer.WriteObject(ausgang, this);
                    File.WriteAllBytes(Dateipfad, ausgang.ToArray());
                }
                // Reached only after the write succeeded, so a failed save leaves the previously
                // cached settings in place.
                _aktuell = this;
            }
            catch (Exception ex)
            {
                Protokoll.Schreiben("FEHLER: Einstellungen konnten nicht gespeichert werden: " + ex.Message);
            }
        }

        /// <summary>Zusammengeführte Regelliste: lokal gewinnt bei gleichem Muster.</summary>
        public List<SendeRegel> AlleRegeln()
        {
            // Keys are normalised patterns, so "*@example.org" from the central file and
            // "example.org" from the local list share one slot.
            var nachMuster = new Dictionary<string, SendeRegel>(StringComparer.OrdinalIgnoreCase);
            foreach (SendeRegel regel in ZentraleRegelnLaden())
            {
                // Central rules go in first, and rules whose pattern normalises to empty are
                // skipped; if two central lines have the same pattern, the later line wins.
                if (SendeRegel.Normalisieren(regel.Muster) != "") { nachMuster[SendeRegel.Normalisieren(regel.Muster)] = regel; }
            }
            // Local rules are written after the central ones, so they overwrite any central rule
            // with the same key.
            foreach (SendeRegel regel in LokaleRegeln)
            {
                if (SendeRegel.Normalisieren(regel.Muster) != "") { nachMuster[SendeRegel.Normalisieren(regel.Muster)] = regel; }
            }
            return new List<SendeRegel>(nachMuster.Values);
        }

        // Zeilen der zentralen Regeldatei: Muster;verschluesseln;Schluessel
        private List<SendeRegel> ZentraleRegelnLaden()
        {
            var ergebnis = new List<SendeRegel>();
            // A blank path switches the central file off; the merged list then holds only local
            // rules.
            if (string.IsNullOrWhiteSpace(ZentralerRegelPfad)) { return ergebnis; }
            try
            {
                if (File.Exists(ZentralerRegelPfad))
                {
                    foreach (string roh in File.ReadAllLines(ZentralerRegelPfad))
                    {
                        string zeile = roh.Trim();
                        // Blank lines and lines starting with "#" or ";" are treated as comments.
                        if (zeile == "" || zeile.StartsWith("#") || zeile.StartsWith(";")) { continue; }
                        // Semicolon, comma and tab are all field separators, so "example.org,nein"
                        // reads the same as "example.org;nein".
                        string[] teile = zeile.Split(new char[] { ';', ',', '\t' });
                        string muster = teile[0].Trim();
                        bool verschluesseln = true;
                        if (teile.Length > 1)
                        {
                            string wert = teile[1].Trim().ToLowerInvariant();
                            // Any second field not in the negative list means encrypt. For
                            // example, "example.org;ja" gives true, "example.org;0" gives false,
                            // and a bare "example.org" gives true.
                            verschluesseln = !(wert == "nein" || wert == "no" || wert == "false" || wert == "0" || wert == "n");
                        }
                        string schluessel = null;
                        // An empty third field leaves the key null, and SchluesselFuer then
                        // ignores the rule.
                        if (teile.Length > 2 && teile[2].Trim() != "")
                        {
                            schluessel = teile[2].Trim();
                        }
                        // A line whose first field is empty, such as ",nein", yields no rule.
                        if (muster != "")
                        {
                            ergebnis.Add(new SendeRegel { Muster = muster, Verschluesseln = verschluesseln, Schluessel = schluessel });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and the rules collected so far are returned; if reading the
                // file failed, that list is empty.
                Protokoll.Schreiben("Hinweis: Zentrale Regeldatei nicht lesbar: " + ex.Message);
            }
            return ergebnis;
        }

        public bool MussVerschluesseln(string adresse)
        {
            // Blank or null addresses never require encryption.
            if (string.IsNullOrWhiteSpace(adresse)) { return false; }
            adresse = adresse.Trim().ToLowerInvariant();
            // The domain is the text after the first "@". Without an "@" it is empty, and no
            // stored pattern can equal that because empty patterns are filtered out.
            string domain = adresse.Contains("@") ? adresse.Substring(adresse.IndexOf('@') + 1) : "";
            bool treffer = false;
            foreach (SendeRegel regel in AlleRegeln())
            {
                string muster = SendeRegel.Normalisieren(regel.Muster);
                if (muster == adresse) { return regel.Verschluesseln; }
                // Domain rules are combined with OR, so one encrypting domain rule is enough when
                // no exact rule exists.
                if (muster == domain) { treffer = treffer || regel.Verschluesseln; }
            }
            return treffer;
        }

        // Schlüssel für einen Empfänger aus den Regeln: bevorzugt die genaue Adresse,
        // sonst eine domain-weite Regel. Ohne Treffer wird die Adresse selbst verwendet.
        public string SchluesselFuer(string adresse)
        {
            // Null or blank input is returned unchanged.
            if (string.IsNullOrWhiteSpace(adresse)) { return adresse; }
            string adr = adresse.Trim().ToLowerInvariant();
            string domain = adr.Contains("@") ? adr.Substring(adr.IndexOf('@') + 1) : "";
            string domainSchluessel = null;
            foreach (SendeRegel regel in AlleRegeln())
            {
                // Rules that do not encrypt, or that carry no key, never supply a key.
                if (!regel.Verschluesseln || string.IsNullOrWhiteSpace(regel.Schluessel)) { continue; }
                string muster = SendeRegel.Normalisieren(regel.Muster);
                if (muster == adr) { return regel.Schluessel.Trim(); }
                // Only the first matching domain rule seen in the merged list is kept; an exact
                // match still overrides it.
                if (muster == domain && domainSchluessel == null) { domainSchluessel = regel.Schluessel.Trim(); }
            }
            // The fallback is the trimmed address in its original case. VorDemSenden compares it
            // case-insensitively with the address to recognise that no rule key applied.
            return domainSchluessel ?? adresse.Trim();
        }
    }
}
