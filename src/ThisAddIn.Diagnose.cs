/*
 * Records startup details and failures of the add-in in a log file under the local application
 * data folder, so that errors the host hides can be read later. Aktivieren writes a header with
 * version, program folder, runtime, bitness, user and machine, then hooks unhandled exceptions and
 * failed assembly lookups so both log through Schreibe. Schreibe serializes appends with a lock
 * and falls back to a file in the temp folder when the main path fails. Volltext turns an
 * exception and its inner exceptions into one text block for these entries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace ElveVo
{
    /// <summary>
    /// Diagnose für Startfehler, die Outlook schluckt.
    /// Der Grund eines Fehlers steht danach in einer Datei.
    /// </summary>
    internal static class Startdiagnose
    {
        private static readonly object Schloss = new object();
        private static bool _aktiv;

        internal static string Dateipfad
        {
            get
            {
                return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElveVo"),
                                    "startfehler.log");
            }
        }

        /// <summary>Meldet Abstürze und Ladefehler der DLLs.</summary>
        internal static void Aktivieren()
        {
            // The flag turns repeated calls into no-ops, so the handlers are attached only once;
            // it is not locked.
            if (_aktiv) return;
            _aktiv = true;

            try
            {
                Schreibe("--- ITS MailPGP wird geladen ---");
                Schreibe("Version: " + typeof(Startdiagnose).Assembly.GetName().Version);
                Schreibe("Programmordner: " + AppDomain.CurrentDomain.BaseDirectory);
                Schreibe(".NET-Laufzeit: " + Environment.Version + " | 64-Bit-Prozess: " + Environment.Is64BitProcess);
                Schreibe("Benutzer: " + Environment.UserName + " | Rechner: " + Environment.MachineName);

                // Alles, was sonst unbemerkt versandet.
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                    Schreibe("UNBEHANDELTER FEHLER: " + (e.ExceptionObject is Exception x ? Volltext(x) : e.ExceptionObject.ToString()));

                // The handler only logs the requested name and the requester and returns null, so
                // loading still fails exactly as it would without it.
                AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                {
                    string anfrager = e.RequestingAssembly != null ? e.RequestingAssembly.GetName().Name : "?";
                    Schreibe("DLL WIRD GESUCHT (nicht gefunden): " + e.Name + "  – benötigt von: " + anfrager);
                    return null;
                };
            }
            catch { }
        }

        internal static void Schreibe(string text)
        {
            try
            {
                lock (Schloss)
                {
                    // The folder is created on every write, because a log entry may be the first
                    // thing ever written there.
                    Directory.CreateDirectory(Path.GetDirectoryName(Dateipfad));
                    File.AppendAllText(Dateipfad, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "  " + text + Environment.NewLine);
                }
            }
            catch
            {
                // Als letzter Rettungsanker in den Temp-Ordner.
                try
                {
                    // Reached when the folder cannot be created or the log file cannot be written;
                    // a failure here is dropped as well, so Schreibe never throws.
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "ElveVo-startfehler.log"),
                        DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "  " + text + Environment.NewLine);
                }
                catch { }
            }
        }

        /// <summary>Die ganze Ursachenkette eines Fehlers.</summary>
        internal static string Volltext(Exception ex)
        {
            var sb = new System.Text.StringBuilder();
            // Walks from the outer exception inward: a TargetInvocationException wrapping a
            // FileNotFoundException yields two blocks, each ended by "----".
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                sb.AppendLine(e.GetType().FullName + ": " + e.Message);
                var lade = e as FileNotFoundException;
                // FusionLog is only filled when assembly-binding logging is active, so this line
                // appears only then.
                if (lade != null && !string.IsNullOrEmpty(lade.FusionLog))
                    sb.AppendLine("Ladeprotokoll: " + lade.FusionLog);
                sb.AppendLine(e.StackTrace);
                sb.AppendLine("----");
            }
            return sb.ToString();
        }
    }
}
