/*
 * Checks an add-in start with no licence key against a local maker server. The start asks for a
 * key, gets it refused, and then leaves sending and monitoring off. The Dialoge object must exist
 * before Umgebung.Laden, because the start shows its prompts inside that call; the scripted
 * answers are consumed in the order the prompts appear. After the start, the test checks the log
 * lines, sends one mail, and inspects the ribbon XML that Outlook would request.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Xunit;

namespace ElveVo.Tests
{
    public class StartTests
    {
        [Fact]
        public void OhneGueltigeLizenzZeigtDerStartDieAblehnungUndLaesstSendenUndUeberwachungAus()
        {
            string url;
            // The returned listener is the maker's server; it stays up until the using block ends,
            // so the licence check during the start gets a real answer.
            using (Umgebung.Hersteller(out url))
            {
                Umgebung.Einstellen(e =>
                {
                    e.LizenzServerUrl = url;
                    // With no key set, the start prompts for one, which is why two dialog texts
                    // are expected below.
                    e.Lizenzschluessel = null;
                    // This rule matches the recipient used below and asks for encryption, so
                    // finding plaintext in the outbox shows the send hook was never attached.
                    e.LokaleRegeln.Add(new SendeRegel { Muster = "partner.example", Verschluesseln = true });
                });
                var outlook = new Application(Umgebung.Ich) { Ausgang = Umgebung.NeuerOrdner("ausgang") };
                ThisAddIn addin;
                using (var dialoge = new Dialoge(Dialoge.Eingeben("ABCD-EFGH-1234", "Freischalten"), Dialoge.Druecken("OK")))
                {
                    addin = Umgebung.Laden(outlook);
                    Assert.Equal(2, dialoge.Texte.Count);
                    Assert.Contains("Lizenzschlüssel ein", dialoge.Texte[0]);
                    Assert.Equal("Der Lizenzschlüssel wurde vom Lizenzserver nicht angenommen.", dialoge.Texte[1]);
                }

                Assert.False(Lizenz.Aktiv);
                Assert.Null(addin.Ueberwachung);
                Assert.Equal(Umgebung.Ich, Zustaendigkeit.MeineAdresse);
                // No ItemSend handler: a mail that the rules would encrypt leaves as typed.
                var mail = (MailItem)outlook.CreateItem(OlItemType.olMailItem);
                mail.Recipients.Add("kunde@partner.example");
                mail.Subject = "Angebot";
                mail.Body = "Klartext bleibt lesbar";
                mail.Send();
                // The first mail sent lands as 1.eml in the Ausgang folder.
                Assert.Contains("Klartext bleibt lesbar", File.ReadAllText(Path.Combine(outlook.Ausgang, "1.eml")));

                string protokoll = Umgebung.Protokolltext;
                Assert.Contains("Benutzer: ", protokoll);
                Assert.Contains("GnuPG: C:\\Program Files (x86)\\GnuPG\\bin\\gpg.exe (Version ", protokoll);
                // The count of 1 is the single own key that Umgebung generates in its keyring; the
                // other keys there are imported public parts only.
                Assert.Contains("Private Schlüssel: 1 (", protokoll);
                // There is no rule file, and the one rule is the local rule added above.
                Assert.Contains("Regeldatei: (keine) – Regeln insgesamt: 1 (davon lokal 1)", protokoll);
                Assert.Contains("Lizenz: ABGELEHNT – Der Lizenzschlüssel wurde", protokoll);
                // The ribbon as Outlook asks for it: seven buttons whose callbacks exist, the lock picture.
                var ribbon = (IRibbonExtensibility)addin.RequestService(typeof(IRibbonExtensibility).GUID);
                XNamespace ns = "http://schemas.microsoft.com/office/2009/07/customui";
                var knoepfe = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Outlook.Explorer")).Descendants(ns + "button").ToList();
                Assert.Equal(7, knoepfe.Count);
                foreach (XElement knopf in knoepfe)
                    Assert.NotNull(typeof(PgpRibbon).GetMethod((string)knopf.Attribute("onAction"), new[] { typeof(IRibbonControl) }));
                Assert.NotNull(((PgpRibbon)ribbon).SchlossOffen_Bild(null));
                // A null result means the add-in offers no ribbon for the mail read window.
                Assert.Null(ribbon.GetCustomUI("Microsoft.Outlook.Mail.Read"));
                ((IEntryPoint)addin).OnShutdown();
            }
        }
    }
}
