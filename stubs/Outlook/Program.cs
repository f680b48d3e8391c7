// Stand-in for the Outlook program: builds a session with a store per address, loads the add-in
// through the stand-in VSTO runtime as Outlook does, shows one Explorer window with the add-in's
// ribbon buttons and the current folder's mails, and reads typed commands from standard input:
//   empfangen DATEI.eml [POSTFACH] | senden DATEI.eml | ordner POSTFACH ORDNER | auswahl NR…
//   klick BUTTON-ID | liste | zeige NR | ende
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using ElveVo;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using MimeKit;
using Form = System.Windows.Forms.Form;
using Button = System.Windows.Forms.Button;
using Label = System.Windows.Forms.Label;

namespace OutlookStandIn
{
    internal sealed class Steuerelement : IRibbonControl
    {
        public string Id { get; set; }
        public object Context { get; set; }
        public string Tag => "";
    }

    internal sealed class Hauptfenster : Form
    {
        private readonly Microsoft.Office.Interop.Outlook.Application _outlook;
        private readonly Explorer _explorer;
        private readonly IRibbonExtensibility _ribbon;
        private readonly IEntryPoint _addin;
        private readonly Dictionary<string, string> _aktionen = new Dictionary<string, string>();
        private readonly ListView _liste = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false };
        private readonly Label _ordnerAnzeige = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
        private List<string> _kennungen = new List<string>();
        private string _stand = "";

        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length == 0) { Console.WriteLine("Aufruf: Outlook.exe EIGENE-ADRESSE [GETEILTES-POSTFACH…]"); return; }
            System.Windows.Forms.Application.Run(new Hauptfenster(args));
        }

        private Hauptfenster(string[] adressen)
        {
            Text = "Outlook (Stand-in) – " + adressen[0];
            Size = new Size(900, 520);
            _outlook = new Microsoft.Office.Interop.Outlook.Application(adressen) { Ausgang = Path.GetFullPath("ausgang") };
            _outlook.Session.OrdnerWahl = OrdnerWaehlen;
            _explorer = _outlook.Explorers.Add(_outlook.Session.Stores[1].GetDefaultFolder(OlDefaultFolders.olFolderInbox));

            // Load the add-in as the VSTO runtime does, then ask it for its ribbon.
            var laufzeit = new Laufzeit(_outlook);
            var addin = new ThisAddIn(laufzeit, laufzeit);
            _addin = addin;
            _addin.Initialize(laufzeit);
            _addin.InitializeDataBindings();
            _addin.FinishInitialization();
            // The add-in's onLoad callback is never called here, so the add-in gets no IRibbonUI;
            // Office calls onLoad when it loads the ribbon XML.
            _ribbon = (IRibbonExtensibility)addin.RequestService(typeof(IRibbonExtensibility).GUID);

            var leiste = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
            XNamespace ns = "http://schemas.microsoft.com/office/2009/07/customui";
            // Only the button elements of the Explorer ribbon become controls here, all in one
            // flat row; Office also renders tabs, groups, menus and the other control types from
            // the same XML, and asks for the ribbons of other windows too.
            foreach (XElement knopf in XDocument.Parse(_ribbon.GetCustomUI("Microsoft.Outlook.Explorer")).Descendants(ns + "button"))
            {
                string id = (string)knopf.Attribute("id");
                _aktionen[id] = (string)knopf.Attribute("onAction");
                var b = new Button { Text = (string)knopf.Attribute("label"), AutoSize = true, Name = id, TextImageRelation = TextImageRelation.ImageAboveText };
                string bild = (string)knopf.Attribute("getImage");
                // The getImage callback runs only once, when the window is built; in Office, an
                // add-in that invalidates a control makes Office call its callbacks again.
                if (bild != null) b.Image = (Image)Rueckruf(bild, id);
                b.Click += (s, e) => Klicken(id);
                leiste.Controls.Add(b);
            }
            _liste.Columns.Add("Nr", 40);
            _liste.Columns.Add("Betreff", 300);
            _liste.Columns.Add("Von", 180);
            _liste.Columns.Add("Klasse", 320);
            _liste.SelectedIndexChanged += (s, e) => AuswahlUebernehmen();
            Controls.Add(_liste);
            Controls.Add(_ordnerAnzeige);
            Controls.Add(leiste);

            var auffrischen = new System.Windows.Forms.Timer { Interval = 1000 };
            auffrischen.Tick += (s, e) => ListeAuffrischen(false);
            auffrischen.Start();
            Shown += (s, e) =>
            {
                ListeAuffrischen(true);
                new Thread(Lesen) { IsBackground = true }.Start();
            };
            FormClosing += (s, e) => _addin.OnShutdown();
        }

        private object Rueckruf(string methode, string id)
        {
            MethodInfo m = _ribbon.GetType().GetMethod(methode);
            return m.Invoke(_ribbon, new object[] { new Steuerelement { Id = id, Context = _explorer } });
        }

        private void Klicken(string id)
        {
            try { Rueckruf(_aktionen[id], id); }
            catch (TargetInvocationException e) { Console.WriteLine("Fehler im Add-in: " + e.InnerException); }
        }

        private void Lesen()
        {
            string zeile;
            while ((zeile = Console.ReadLine()) != null)
            {
                if (zeile.Trim() == "") continue;
                Invoke((MethodInvoker)(() =>
                {
                    try { Befehl(zeile.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); }
                    catch (System.Exception e) { Console.WriteLine("Fehler: " + e.Message); }
                }));
                if (IsDisposed) return;
            }
        }

        private void Befehl(string[] w)
        {
            switch (w[0])
            {
                case "empfangen":
                    Store ziel = w.Length > 2 ? Postfach(w[2]) : _outlook.Session.Stores[1];
                    MailItem neu = _outlook.Empfangen(w[1], ziel);
                    Console.WriteLine("empfangen: \"" + neu.Subject + "\" in " + ziel.DisplayName + "/Posteingang");
                    break;
                case "senden":
                    Senden(w[1]);
                    break;
                case "ordner":
                    string name = string.Join(" ", w.Skip(2));
                    Store p = Postfach(w[1]);
                    _explorer.CurrentFolder = name == "Posteingang" ? p.GetDefaultFolder(OlDefaultFolders.olFolderInbox)
                        : name == "Gesendete Elemente" ? p.GetDefaultFolder(OlDefaultFolders.olFolderSentMail)
                        : throw new ArgumentException("unbekannter Ordner: " + name);
                    ListeAuffrischen(true);
                    Console.WriteLine("ordner: " + p.DisplayName + "/" + name + " (" + _kennungen.Count + " Mails)");
                    break;
                case "auswahl":
                    ListeAuffrischen(false);
                    _liste.SelectedIndices.Clear();
                    foreach (string nr in w.Skip(1)) _liste.Items[int.Parse(nr) - 1].Selected = true;
                    Console.WriteLine("auswahl: " + _liste.SelectedIndices.Count + " Mails");
                    break;
                case "klick":
                    if (!_aktionen.ContainsKey(w[1])) throw new ArgumentException("unbekannter Knopf: " + w[1]);
                    Klicken(w[1]);
                    ListeAuffrischen(false);
                    Console.WriteLine("klick: " + w[1] + " erledigt");
                    break;
                case "liste":
                    ListeAuffrischen(false);
                    for (int i = 0; i < _kennungen.Count; i++) Console.WriteLine(Zeile(i));
                    Console.WriteLine("liste: " + _kennungen.Count + " Mails in " + _explorer.CurrentFolder.Store.DisplayName + "/" + _explorer.CurrentFolder.Name);
                    break;
                case "zeige":
                    Zeigen(int.Parse(w[1]));
                    break;
                case "ende":
                    Console.WriteLine("ende: Outlook wird beendet");
                    Close();
                    break;
                default:
                    Console.WriteLine("unbekannter Befehl: " + w[0]);
                    break;
            }
        }

        private Store Postfach(string adresse)
        {
            foreach (Store s in _outlook.Session.Stores)
                if (string.Equals(s.DisplayName, adresse, StringComparison.OrdinalIgnoreCase)) return s;
            throw new ArgumentException("unbekanntes Postfach: " + adresse);
        }

        // A new mail from the file's recipients, subject, body and attachments, sent as Outlook does.
        private void Senden(string datei)
        {
            MimeMessage vorlage = MimeMessage.Load(datei);
            var mail = (MailItem)_outlook.CreateItem(OlItemType.olMailItem);
            foreach (MailboxAddress an in vorlage.To.Mailboxes.Concat(vorlage.Cc.Mailboxes)) mail.Recipients.Add(an.Address);
            mail.Subject = vorlage.Subject;
            if (vorlage.HtmlBody != null) { mail.BodyFormat = OlBodyFormat.olFormatHTML; mail.HTMLBody = vorlage.HtmlBody; }
            else mail.Body = vorlage.TextBody ?? "";
            string temp = Path.Combine(Path.GetTempPath(), "outlook-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            foreach (MimePart anhang in vorlage.Attachments.OfType<MimePart>())
            {
                string pfad = Path.Combine(temp, anhang.FileName ?? "Anhang");
                using (var f = File.Create(pfad)) anhang.Content.DecodeTo(f);
                mail.Attachments.Add(pfad, OlAttachmentType.olByValue, Type.Missing, anhang.FileName);
            }
            int vorher = Directory.Exists(_outlook.Ausgang) ? Directory.GetFiles(_outlook.Ausgang).Length : 0;
            mail.Send();
            Directory.Delete(temp, true);
            int nachher = Directory.Exists(_outlook.Ausgang) ? Directory.GetFiles(_outlook.Ausgang).Length : 0;
            Console.WriteLine(nachher > vorher ? "senden: gesendet als ausgang/" + nachher + ".eml" : "senden: vom Add-in abgebrochen, nicht gesendet");
        }

        private void Zeigen(int nr)
        {
            var mail = (MailItem)_outlook.Session.GetItemFromID(_kennungen[nr - 1]);
            Console.WriteLine("Betreff: " + mail.Subject);
            Console.WriteLine("Klasse: " + mail.MessageClass);
            Console.WriteLine("Kategorien: " + mail.Categories);
            if (Markierung(mail) != null) Console.WriteLine("Feld " + MailEntschluesslerFeld + ": " + Markierung(mail));
            for (int i = 1; i <= mail.Attachments.Count; i++)
                Console.WriteLine("Anhang: " + mail.Attachments[i].FileName + " (" + mail.Attachments[i].Size + " Bytes)");
            Console.WriteLine("Text:");
            Console.WriteLine(mail.Body);
            Console.WriteLine("zeige: Ende von Mail " + nr);
        }

        private const string MailEntschluesslerFeld = "ElveVo";

        // The add-in's marker on a mail ("entschluesselt …" or "fehler: …"), null if there is none.
        private static object Markierung(MailItem mail) => mail.UserProperties.Find(MailEntschluesslerFeld)?.Value;

        private string Zeile(int i)
        {
            var mail = (MailItem)_outlook.Session.GetItemFromID(_kennungen[i]);
            return (i + 1) + "  " + mail.Subject + "  [" + mail.MessageClass + "]" + (string.IsNullOrEmpty(mail.Categories) ? "" : "  {" + mail.Categories + "}");
        }

        private void ListeAuffrischen(bool immer)
        {
            Folder ordner = _explorer.CurrentFolder;
            var kennungen = new List<string>();
            var zeilen = new List<string[]>();
            Table tabelle = ordner.GetTable("", OlTableContents.olUserItems);
            while (!tabelle.EndOfTable) kennungen.Add((string)tabelle.GetNextRow()["EntryID"]);
            foreach (string k in kennungen)
            {
                var m = (MailItem)_outlook.Session.GetItemFromID(k);
                zeilen.Add(new[] { (zeilen.Count + 1).ToString(), m.Subject, m.SenderEmailAddress, m.MessageClass + (Markierung(m) != null ? "  (" + Markierung(m) + ")" : "") });
            }
            string stand = string.Join("|", zeilen.Select(z => string.Join(";", z)));
            _ordnerAnzeige.Text = "  " + ordner.Store.DisplayName + " › " + ordner.Name;
            if (!immer && stand == _stand) return;
            _stand = stand;
            _kennungen = kennungen;
            var gewaehlt = _liste.SelectedIndices.Cast<int>().ToList();
            _liste.BeginUpdate();
            _liste.Items.Clear();
            foreach (string[] z in zeilen) _liste.Items.Add(new ListViewItem(z));
            _liste.EndUpdate();
            foreach (int i in gewaehlt.Where(i => i < _liste.Items.Count)) _liste.Items[i].Selected = true;
        }

        private void AuswahlUebernehmen()
        {
            _explorer.ClearSelection();
            foreach (int i in _liste.SelectedIndices) _explorer.AddToSelection(_outlook.Session.GetItemFromID(_kennungen[i]));
        }

        /// <summary>
        /// Offers only the inbox and the sent mail folder of each store; Outlook's folder picker
        /// shows the whole folder tree.
        /// </summary>
        private Folder OrdnerWaehlen()
        {
            var ordner = new List<Folder>();
            foreach (Store s in _outlook.Session.Stores)
            {
                ordner.Add(s.GetDefaultFolder(OlDefaultFolders.olFolderInbox));
                ordner.Add(s.GetDefaultFolder(OlDefaultFolders.olFolderSentMail));
            }
            using (var dlg = new Form { Text = "Ordner auswählen", Size = new Size(360, 280), StartPosition = FormStartPosition.CenterParent })
            {
                var liste = new ListBox { Dock = DockStyle.Fill };
                foreach (Folder f in ordner) liste.Items.Add(f.Store.DisplayName + " › " + f.Name);
                liste.SelectedIndex = ordner.FindIndex(f => f.EntryID == _explorer.CurrentFolder.EntryID);
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                var abbrechen = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
                dlg.Controls.Add(liste);
                dlg.Controls.Add(ok);
                dlg.Controls.Add(abbrechen);
                dlg.AcceptButton = ok;
                dlg.CancelButton = abbrechen;
                Console.WriteLine("Ordner auswählen: " + string.Join(", ", liste.Items.Cast<string>().Select((t, i) => (i + 1) + "=" + t)));
                return dlg.ShowDialog(this) == DialogResult.OK && liste.SelectedIndex >= 0 ? ordner[liste.SelectedIndex] : null;
            }
        }
    }
}
