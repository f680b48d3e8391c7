using System;
using System.Collections.Generic;

namespace ElveVo
{
    /// <summary>
    /// Merkt sich die Kennwörter für private Schlüssel nur für die Laufzeit des Outlook-Starts
    /// (Speicher, kein Datenträger). Nach einem Neustart des Rechners oder von Outlook sind die
    /// Kennwörter wieder weg.
    /// </summary>
    internal static class Kennwoerter
    {
        /// <summary>
        /// Key IDs are compared case-insensitively, so an ID from the key list and one from a
        /// packet dump match even if their case differs.
        /// </summary>
        private static readonly Dictionary<string, string> Speicher =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal static bool Vorhanden(string keyId)
        {
            return Speicher.ContainsKey(keyId);
        }

        /// <summary>Kennwort zu Schlüssel-ID; null, wenn unbekannt.</summary>
        internal static string Holen(string keyId)
        {
            string kennwort;
            return Speicher.TryGetValue(keyId, out kennwort) ? kennwort : null;
        }

        internal static void Merken(GeheimSchluessel schluessel, string kennwort)
        {
            // The same passphrase is stored under the primary key ID and every subkey ID.
            foreach (string keyId in schluessel.AlleKeyIds)
                Speicher[keyId] = kennwort;
        }

        /// <summary>
        /// Removes the passphrase under every ID of the key, for example after it turned out to be
        /// wrong.
        /// </summary>
        internal static void Vergessen(GeheimSchluessel schluessel)
        {
            foreach (string keyId in schluessel.AlleKeyIds)
                Speicher.Remove(keyId);
        }

        /// <summary>Fragt das Kennwort ab. Liefert null bei Abbruch.</summary>
        internal static string Abfragen(GeheimSchluessel schluessel)
        {
            using (KennwortDialog dlg = new KennwortDialog(schluessel))
            {
                // Returns null when the dialog ends with anything other than OK.
                return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.Kennwort : null;
            }
        }
    }
}
