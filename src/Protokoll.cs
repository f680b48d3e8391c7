/*
 * Keeps a plain-text log in the user's local application data folder and removes old lines from
 * it. Writing and trimming share one lock, and both swallow every exception so that logging never
 * disturbs the caller.
 */
using System;
using System.Globalization;
using System.IO;

namespace ElveVo
{
    /// <summary>
    /// Schreibt einen kurzen Verlauf mit (Datei %LOCALAPPDATA%\ElveVo\protokoll.log).
    /// Dient der Fehlersuche, falls das Entschlüsseln einmal nicht klappt.
    /// </summary>
    internal static class Protokoll
    {
        /// <summary>
        /// The path is computed again on each access; the folder is created only when Schreiben
        /// runs.
        /// </summary>
        internal static string Dateipfad
        {
            get
            {
                return Path.Combine(
                    Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "ElveVo"),
                    "protokoll.log");
            }
        }

        /// <summary>Löscht Protokollzeilen, die älter als die angegebene Zahl von Tagen sind.</summary>
        internal static void AlteEintraegeLoeschen(int tage)
        {
            try
            {
                lock (Schloss)
                {
                    if (!File.Exists(Dateipfad))
                        return;
                    DateTime grenze = DateTime.Today.AddDays(-tage);
                    string[] zeilen = File.ReadAllLines(Dateipfad);
                    int erste = zeilen.Length;
                    // Finds the first line whose leading dd.MM.yyyy date is on or after today
                    // minus tage, with tage 7 meaning midnight seven days back, and drops every
                    // line before it. Later lines stay even if they are undated.
                    for (int i = 0; i < zeilen.Length; i++)
                    {
                        DateTime dt;
                        if (zeilen[i].Length >= 10
                            && DateTime.TryParseExact(zeilen[i].Substring(0, 10), "dd.MM.yyyy",
                                CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)
                            && dt >= grenze)
                        {
                            erste = i;
                            break;
                        }
                    }
                    // The file is left as it is when the first line already qualifies; when no
                    // line qualifies, erste stays at the line count and the file is emptied.
                    if (erste == 0)
                        return;
                    string[] neu = new string[zeilen.Length - erste];
                    Array.Copy(zeilen, erste, neu, 0, neu.Length);
                    File.WriteAllLines(Dateipfad, neu);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shared by Schreiben and AlteEintraegeLoeschen so that trimming cannot interleave with an
        /// append.
        /// </summary>
        private static readonly object Schloss = new object();

        internal static void Schreiben(string text)
        {
            try
            {
                lock (Schloss)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Dateipfad));
                    // Each line starts with a date in the format AlteEintraegeLoeschen parses,
                    // which is how old lines are recognized.
                    File.AppendAllText(Dateipfad,
                        DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "  " + text + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
