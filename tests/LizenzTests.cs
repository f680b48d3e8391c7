/*
 * Tests the license check. It covers two refusing servers: one whose rejection text is expected
 * verbatim, and one without its own text, which leaves a fixed fallback message. It also covers
 * the offline grace period of fourteen days after the last success, and cancelling the key prompt.
 * Each test sets up settings with Umgebung.Einstellen, runs Lizenz.Pruefen and then reads
 * Lizenz.Aktiv and Lizenz.Meldung.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace ElveVo.Tests
{
    public class LizenzTests
    {
        /// <summary>
        /// The last-success file sits in the log file's folder; the grace test writes round-trip
        /// ("o") UTC timestamps into it directly.
        /// </summary>
        private static string ErfolgsDatei => Path.Combine(Path.GetDirectoryName(Protokoll.Dateipfad), "lizenz.dat");

        [Fact]
        public void DerServerLehntAbMitSeinemTextOderDemFestenUndDerSchluesselKommtAusDenEinstellungen()
        {
            string url;
            using (Umgebung.Hersteller(out url))
            using (var dialoge = new Dialoge())
            {
                // A key is set here, so no dialog is expected, and the server's rejection text
                // must appear unchanged in Lizenz.Meldung.
                Umgebung.Einstellen(e => { e.LizenzServerUrl = url; e.Lizenzschluessel = "AAAA-BBBB"; });
                Lizenz.Pruefen(Umgebung.Ich);
                Assert.False(Lizenz.Aktiv);
                Assert.Equal("Der Lizenzschlüssel wurde vom Lizenzserver nicht angenommen.", Lizenz.Meldung);
                Assert.Empty(dialoge.Texte);
            }

            // A server that refuses without a text of its own; it also shows what the add-in sent.
            int port = Umgebung.FreierPort();
            var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            string anfrage = null;
            server.BeginGetContext(r =>
            {
                var k = server.EndGetContext(r);
                // Path and body are captured on the listener's callback so the request can be
                // checked after the server stops.
                anfrage = k.Request.Url.AbsolutePath + " " + new StreamReader(k.Request.InputStream).ReadToEnd();
                byte[] antwort = Encoding.UTF8.GetBytes("{\"ok\":false}");
                k.Response.OutputStream.Write(antwort, 0, antwort.Length);
                k.Response.Close();
            }, null);
            using (var dialoge = new Dialoge())
            {
                // The key is padded with spaces; the captured request body must carry it trimmed.
                Umgebung.Einstellen(e => { e.LizenzServerUrl = "http://127.0.0.1:" + port; e.Lizenzschluessel = " KEY-AUS-EINSTELLUNGEN "; });
                Lizenz.Pruefen(Umgebung.Ich);
                Assert.Empty(dialoge.Texte);
            }
            server.Stop();
            Assert.False(Lizenz.Aktiv);
            // This server sends only ok:false, so the fixed fallback text is used instead.
            Assert.Equal("Keine gültige Lizenz. Bitte IT-Mirilin kontaktieren.", Lizenz.Meldung);
            Assert.StartsWith("/api/aktivieren {\"lizenz\":\"KEY-AUS-EINSTELLUNGEN\",\"email\":\"" + Umgebung.Ich + "\"", anfrage);
        }

        [Fact]
        public void OhneServerGiltDieGnadenfristVierzehnTageNachDemLetztenErfolg()
        {
            // No success timestamp has been written yet, so the grace period counts as expired.
            Umgebung.Einstellen();

            Lizenz.Pruefen(Umgebung.Ich);
            Assert.False(Lizenz.Aktiv);
            Assert.Contains("Gnadenfrist ist abgelaufen", Lizenz.Meldung);

            // Ten days ago lies inside the fourteen-day window; fifteen days ago lies outside it,
            // and the log records that.
            File.WriteAllText(ErfolgsDatei, DateTime.UtcNow.AddDays(-10).ToString("o"));
            Lizenz.Pruefen(Umgebung.Ich);
            Assert.True(Lizenz.Aktiv);

            File.WriteAllText(ErfolgsDatei, DateTime.UtcNow.AddDays(-15).ToString("o"));
            Lizenz.Pruefen(Umgebung.Ich);
            Assert.False(Lizenz.Aktiv);
            Assert.Contains("Lizenz: nicht erreichbar, keine Gnadenfrist mehr", Umgebung.Protokolltext);
        }

        [Fact]
        public void AbgebrocheneSchluesselabfrageSperrt()
        {
            string url;
            using (Umgebung.Hersteller(out url))
            using (var dialoge = new Dialoge(Dialoge.Druecken("Abbrechen")))
            {
                // With no key set the add-in asks for one, and the scripted Abbrechen answers that
                // single prompt.
                Umgebung.Einstellen(e => { e.LizenzServerUrl = url; e.Lizenzschluessel = null; });
                Lizenz.Pruefen(Umgebung.Ich);
                Assert.Single(dialoge.Texte);
            }
            Assert.False(Lizenz.Aktiv);
            Assert.StartsWith("Ohne Lizenzschlüssel kann MailPGP nicht arbeiten.", Lizenz.Meldung);
            // Cancelling leaves no key in the saved settings.
            Assert.Null(Einstellungen.Laden().Lizenzschluessel);
        }
    }
}
