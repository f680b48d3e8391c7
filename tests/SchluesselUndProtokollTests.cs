/*
 * Tests two ribbon buttons. The key button reports a missing Kleopatra in a dialog and in the log.
 * The log button either says no log file exists yet or opens the log in an editor. Both tests
 * change process-wide state (working directory, PATH) and restore it in finally blocks.
 */
using System;
using System.IO;
using Xunit;

namespace ElveVo.Tests
{
    public class SchluesselUndProtokollTests
    {
        [Fact]
        public void SchluesselOhneKleopatraWirdGemeldet()
        {
            Umgebung.Einstellen();
            // A working directory without Gpg4win's paths: the add-in finds no Kleopatra, installed or not.
            string vorher = Directory.GetCurrentDirectory();
            // A fresh empty folder becomes the working directory; it is reset in finally so later
            // tests are not affected.
            Directory.SetCurrentDirectory(Umgebung.NeuerOrdner("ohne-gpg4win"));
            try
            {
                using (var dialoge = new Dialoge(Dialoge.Druecken("OK")))
                {
                    new PgpRibbon().BtnSchluessel_Click(null);
                    Assert.Equal(new[] { "Die Schlüsselverwaltung (Kleopatra) wurde nicht gefunden.\nBitte prüfen, ob Gpg4win installiert ist." }, dialoge.Texte);
                }
            }
            finally { Directory.SetCurrentDirectory(vorher); }
            Assert.Contains("FEHLER: Kleopatra nicht gefunden.", Umgebung.Protokolltext);
        }

        [Fact]
        public void ProtokollWirdImEditorGeoeffnetOderFehltGemeldet()
        {
            Umgebung.Einstellen();
            string aufrufe = Path.Combine(Directory.GetCurrentDirectory(), "notepad-aufrufe.txt");
            File.Delete(aufrufe);
            string pfad = Environment.GetEnvironmentVariable("PATH");
            // The repository's tests folder is put first on PATH, with ':' as separator, so the
            // editor call there is observed through notepad-aufrufe.txt.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Umgebung.Repo, "tests") + ":" + pfad);
            try
            {
                using (var dialoge = new Dialoge(Dialoge.Druecken("OK")))
                {
                    new PgpRibbon().BtnProtokoll_Click(null);
                    Assert.Equal(new[] { "Es gibt noch keine Protokolldatei." }, dialoge.Texte);
                }
                // Without a log file no editor is started, so the calls file stays absent during
                // the short wait.
                Assert.False(Dialoge.Warten(() => File.Exists(aufrufe), 1));
                Protokoll.Schreiben("Ein Eintrag.");
                new PgpRibbon().BtnProtokoll_Click(null);
                Assert.True(Dialoge.Warten(() => File.Exists(aufrufe)));
                // The editor receives exactly the log file path, followed by a newline.
                Assert.Equal(Protokoll.Dateipfad + "\n", File.ReadAllText(aufrufe));
            }
            finally { Environment.SetEnvironmentVariable("PATH", pfad); }
        }
    }
}
