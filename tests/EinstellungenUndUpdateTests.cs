/*
 * Tests the settings dialog and the update check by calling the ribbon handlers directly. A
 * Dialoge object answers each modal dialog they open, in order. The tests then check the dialog
 * texts, the settings that were saved and the log. Each test first prepares the settings with
 * Umgebung.Einstellen, and the update tests also start a local download server with
 * Umgebung.Hersteller.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ElveVo.Tests
{
    public class EinstellungenUndUpdateTests
    {
        [Fact]
        public void EinstellungenDialogZeigtSpeichertUndAbbrechenSchreibtNichts()
        {
            // Single throws unless the test keyring holds exactly one secret key, so the expected
            // selection at the end can name its key id.
            string schluessel = GnuPg.GeheimeSchluessel().Single().KeyId;
            Umgebung.Einstellen(e =>
            {
                e.ZentralerRegelPfad = "/freigabe/regeln.txt";
                e.GesendetSchluessel = schluessel;
                e.LokaleRegeln.Add(new SendeRegel { Muster = "alt.example", Verschluesseln = true, Schluessel = "chef@firma.example" });
            });
            string gezeigt = null;
            using (var dialoge = new Dialoge(f =>
            {
                // Text boxes whose parent is the DataGridView are its cell editors, so they are
                // filtered out and the indices count only the dialog's own fields.
                var texte = Dialoge.Alle<TextBox>(f).Where(t => !(t.Parent is DataGridView)).ToList();
                var raster = Dialoge.Alle<DataGridView>(f).Single();
                var auswahl = Dialoge.Alle<ComboBox>(f).Single();
                gezeigt = texte[0].Text + "|" + raster.Rows[0].Cells[0].Value + "|" + raster.Rows[0].Cells[2].Value + "|"
                          + auswahl.SelectedItem + "|" + auswahl.Items.Count + "|" + texte[2].Text;
                // The user: no central file, a new rule, a row without a pattern, the automatic key.
                texte[0].Text = "  ";
                texte[1].Text = " /freigabe/zustaendig.txt ";
                raster.Rows.Add("neu.example", true, " ");
                raster.Rows.Add("", true, "x@y.example");
                auswahl.SelectedIndex = 0;
                Dialoge.Druecken("Speichern")(f);
            }))
            {
                new PgpRibbon().BtnEinstellungen_Click(null);
                Assert.Single(dialoge.Texte);
            }
            // The preset values appear in order: the central path, the first rule's pattern and
            // key cell, the selected key entry (own address plus key id), a combo box with two
            // entries, and the third text box.
            Assert.Equal("/freigabe/regeln.txt|alt.example|chef@firma.example|ich@firma.example  (" + schluessel + ")|2|PRUEF-SCHLUESSEL", gezeigt);

            Einstellungen gespeichert = Einstellungen.Laden();
            // The saved settings show the trimming rules: a central path of only spaces is stored
            // as null, the padded responsibility path is trimmed, and picking index 0 of the combo
            // box stores no key.
            Assert.Null(gespeichert.ZentralerRegelPfad);
            Assert.Equal("/freigabe/zustaendig.txt", gespeichert.ZustaendigkeitPfad);
            Assert.Null(gespeichert.GesendetSchluessel);
            // The row with an empty pattern is dropped, and the key cell holding one space is
            // stored as null.
            Assert.Equal(new[] { "alt.example", "neu.example" }, gespeichert.LokaleRegeln.Select(r => r.Muster));
            Assert.Null(gespeichert.LokaleRegeln[1].Schluessel);
            Assert.True(Einstellungen.Aktuell.MussVerschluesseln("jemand@neu.example"));
            Assert.Equal("chef@firma.example", Einstellungen.Aktuell.SchluesselFuer("a@alt.example"));

            // The settings file lives in the same folder as the log file, so its text can be
            // compared before and after a cancelled dialog.
            string vorher = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Protokoll.Dateipfad), "einstellungen.json"));
            using (new Dialoge(f => { Dialoge.Alle<TextBox>(f).First().Text = "/anders.txt"; Dialoge.Druecken("Abbrechen")(f); }))
                new PgpRibbon().BtnEinstellungen_Click(null);
            Assert.Equal(vorher, File.ReadAllText(Path.Combine(Path.GetDirectoryName(Protokoll.Dateipfad), "einstellungen.json")));
        }

        [Fact]
        public void NeuereVersionWirdGeladenAberUnsigniertNichtGestartet()
        {
            string downloads = Umgebung.NeuerOrdner("downloads");
            // Two setups are offered; the test expects 9.10.2 to be reported as newer. Its content
            // is a shell script and carries no signature.
            File.WriteAllText(Path.Combine(downloads, "ElveVo-Setup-0.9.0.exe"), "alt");
            File.WriteAllText(Path.Combine(downloads, "ElveVo-Setup-9.10.2.exe"), "#!/bin/sh\ntouch gestartet\n");
            string url;
            using (Umgebung.Hersteller(out url, downloads))
            {
                Umgebung.Einstellen(e => e.UpdateServerUrl = url);
                using (var dialoge = new Dialoge(Dialoge.Druecken("Ja"), Dialoge.Druecken("OK")))
                {
                    new PgpRibbon().BtnUpdate_Click(null);
                    Assert.StartsWith("Eine neuere Version ist verfügbar (9.10.2).", dialoge.Texte[0]);
                    Assert.Equal("Das heruntergeladene Update ist nicht gültig signiert und wird aus Sicherheitsgründen NICHT ausgeführt.", dialoge.Texte[1]);
                }
            }
            // The download is still written under a fixed name in the temp folder, but it is not
            // started, and the log has no start entry.
            Assert.Equal("#!/bin/sh\ntouch gestartet\n", File.ReadAllText(Path.Combine(Path.GetTempPath(), "ElveVo-Update.exe")));
            Assert.DoesNotContain("Update gestartet", Umgebung.Protokolltext);
        }

        [Fact]
        public void GleicheVersionKeinSetupOderKeinServerWerdenGemeldet()
        {
            string downloads = Umgebung.NeuerOrdner("downloads");
            string url;
            using (Umgebung.Hersteller(out url, downloads))
            using (var dialoge = new Dialoge(Dialoge.Druecken("OK"), Dialoge.Druecken("OK"), Dialoge.Druecken("OK")))
            {
                Umgebung.Einstellen(e => e.UpdateServerUrl = url);
                // The download folder is still empty here, so the first message reports that no
                // setup was found.
                new PgpRibbon().BtnUpdate_Click(null);
                File.WriteAllText(Path.Combine(downloads, "ElveVo-Setup-1.0.0.exe"), "gleich");
                new PgpRibbon().BtnUpdate_Click(null);
                // A free port with nothing listening on it makes the server unreachable, which is
                // the third message.
                Umgebung.Einstellen(e => e.UpdateServerUrl = "http://127.0.0.1:" + Umgebung.FreierPort() + "/");
                new PgpRibbon().BtnUpdate_Click(null);

                // The three OK answers match the three handler calls, one message each, in call
                // order.
                Assert.Equal("Auf der Download-Seite wurde kein Setup gefunden.", dialoge.Texte[0]);
                Assert.Equal("Sie haben bereits die neueste Version (1.0.0).", dialoge.Texte[1]);
                Assert.StartsWith("Der Updateserver ist nicht erreichbar: ", dialoge.Texte[2]);
            }
        }
    }
}
