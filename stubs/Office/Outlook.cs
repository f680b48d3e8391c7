// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook), which no package registry
// serves. It holds only the members that the add-in and its host call, under the object model's
// names, and does their work in memory: stores with inbox and Sent folder, saved mail state,
// attachments as bytes, Restrict, GetTable, categories, explorers and the send/receive events.
// The members marked "Host" are not Outlook's; they let the stand-in Outlook program and the tests
// do what Outlook's transport and user do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders { olFolderSentMail = 5, olFolderInbox = 6 }
    public enum OlBodyFormat { olFormatUnspecified = 0, olFormatPlain = 1, olFormatHTML = 2, olFormatRichText = 3 }
    public enum OlAttachmentType { olByValue = 1, olOLE = 6 }
    public enum OlInspectorClose { olSave = 0, olDiscard = 1, olPromptForSave = 2 }
    public enum OlUserPropertyType { olText = 1 }
    public enum OlCategoryColor { olCategoryColorNone = -1, olCategoryColorRed = 0 }
    public enum OlTableContents { olUserItems = 0 }
    public enum OlItemType { olMailItem = 0 }
    public enum OlAddressEntryUserType { olExchangeUserAddressEntry = 0, olExchangeRemoteUserAddressEntry = 5, olSmtpAddressEntry = 30 }

    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);
    public delegate void ItemsEvents_ItemAddEventHandler(object Item);
    public delegate void ExplorerEvents_10_SelectionChangeEventHandler();
    public delegate void ExplorersEvents_NewExplorerEventHandler(Explorer Explorer);

    public class Application
    {
        internal readonly Dictionary<string, Zustand> Gespeichert = new Dictionary<string, Zustand>();
        private static int _naechsteKennung;
        private int _ausgangNummer;

        /// <summary>Host: one store per address; the first is the user's own.</summary>
        public Application(params string[] adressen)
        {
            Session = new NameSpace(this, adressen);
            Explorers = new Explorers(this);
        }

        public NameSpace Session { get; }
        public Explorers Explorers { get; }
        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;

        /// <summary>Host: the folder the transport writes each sent message to (N.eml).</summary>
        public string Ausgang { get; set; }

        /// <summary>
        /// Always returns the first explorer that was added, or null when there is none, while
        /// Outlook returns the topmost explorer window on the desktop.
        /// </summary>
        public Explorer ActiveExplorer() { return Explorers.Count > 0 ? Explorers[1] : null; }

        /// <summary>
        /// ItemType is ignored and a mail item is always created, while Outlook creates an item of
        /// the requested type.
        /// </summary>
        public object CreateItem(OlItemType ItemType) { return new MailItem(this, new Zustand()); }

        internal string NeueKennung() { return System.Threading.Interlocked.Increment(ref _naechsteKennung).ToString("X8") + "00000000ElveVoStandIn"; }

        internal bool Senden(MailItem mail)
        {
            bool abbrechen = false;
            ItemSend?.Invoke(mail, ref abbrechen);
            if (abbrechen) return false;
            Store eigener = Session.Stores[1];
            mail.Daten.SentOn = DateTime.Now;
            mail.Daten.Absender = Session.CurrentUser.Address;
            MimeMessage nachricht = mail.AlsMime();
            if (Ausgang != null)
            {
                Directory.CreateDirectory(Ausgang);
                while (File.Exists(Path.Combine(Ausgang, (_ausgangNummer + 1) + ".eml"))) _ausgangNummer++;
                using (var datei = File.Create(Path.Combine(Ausgang, (++_ausgangNummer) + ".eml")))
                    nachricht.WriteTo(datei);
            }
            eigener.Gesendet.Ablegen(mail.Daten.Kopie());
            return true;
        }

        /// <summary>Host: the transport delivers an .eml into a store's inbox; ItemAdd fires.</summary>
        public MailItem Empfangen(string emlDatei, Store postfach = null)
        {
            MimeMessage nachricht = MimeMessage.Load(emlDatei);
            var z = new Zustand
            {
                Betreff = nachricht.Subject,
                Absender = nachricht.From.Mailboxes.Select(m => m.Address).FirstOrDefault(),
                Text = nachricht.TextBody ?? "",
                ReceivedTime = DateTime.Now,
                SentOn = nachricht.Date.LocalDateTime,
            };
            if (nachricht.HtmlBody != null) { z.Html = nachricht.HtmlBody; z.Format = OlBodyFormat.olFormatHTML; }
            foreach (var m in nachricht.To.Mailboxes) z.Empfaenger.Add(m.Address);
            foreach (MimeEntity teil in nachricht.BodyParts)
            {
                if (teil is TextPart t && !t.IsAttachment && (t.IsHtml ? t.Text == z.Html : t.Text == nachricht.TextBody)) continue;
                var puffer = new MemoryStream();
                if (teil is MimePart mp) mp.Content.DecodeTo(puffer);
                else if (teil is MessagePart mg) mg.Message.WriteTo(puffer);
                string name = teil.ContentDisposition?.FileName ?? teil.ContentType.Name
                              ?? teil.Headers[HeaderId.ContentDescription] ?? "Anhang";
                z.Anhaenge.Add(new AnhangDaten { Name = name, Bytes = puffer.ToArray() });
            }
            Folder eingang = (postfach ?? Session.Stores[1]).Posteingang;
            return eingang.Ablegen(z);
        }
    }

    /// <summary>The state of one mail. Each MailItem works on its own copy.</summary>
    internal class Zustand
    {
        internal string EntryID, Betreff, Absender, Text = "", Html = "", Klasse = "IPM.Note", Kategorien;
        internal OlBodyFormat Format = OlBodyFormat.olFormatPlain;
        internal DateTime ReceivedTime, SentOn;
        internal Folder Ordner;
        internal int Stand;
        internal List<string> Empfaenger = new List<string>();
        internal List<AnhangDaten> Anhaenge = new List<AnhangDaten>();
        internal Dictionary<string, object> Benutzerfelder = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, object> Eigenschaften = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal Zustand Kopie()
        {
            var k = (Zustand)MemberwiseClone();
            k.Empfaenger = new List<string>(Empfaenger);
            k.Anhaenge = Anhaenge.Select(a => a.Kopie()).ToList();
            k.Benutzerfelder = new Dictionary<string, object>(Benutzerfelder, StringComparer.OrdinalIgnoreCase);
            k.Eigenschaften = new Dictionary<string, object>(Eigenschaften, StringComparer.OrdinalIgnoreCase);
            return k;
        }
    }

    internal class AnhangDaten
    {
        internal string Name;
        internal byte[] Bytes;
        internal OlAttachmentType Art = OlAttachmentType.olByValue;
        internal Dictionary<string, object> Eigenschaften = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal AnhangDaten Kopie()
        {
            return new AnhangDaten { Name = Name, Bytes = Bytes, Art = Art, Eigenschaften = new Dictionary<string, object>(Eigenschaften, StringComparer.OrdinalIgnoreCase) };
        }
    }

    public class NameSpace
    {
        private readonly Application _app;
        private readonly string _eigene;

        internal NameSpace(Application app, string[] adressen)
        {
            _app = app;
            _eigene = adressen.Length > 0 ? adressen[0] : "";
            Stores = new Stores(adressen.Select(a => new Store(this, a)).ToList());
            Categories = new Categories();
        }

        internal Application App => _app;
        public Application Application => _app;
        public Stores Stores { get; }
        public Categories Categories { get; }
        public Recipient CurrentUser => new Recipient(_eigene);
        /// <summary>
        /// Lists a single account for the user's own address even when several stores exist, while
        /// Outlook lists every account in the profile.
        /// </summary>
        public Accounts Accounts => new Accounts(new List<Account> { new Account(_eigene) });

        /// <summary>Host: what PickFolder asks the user; null means cancelled.</summary>
        public Func<Folder> OrdnerWahl { get; set; }

        public Folder PickFolder() { return OrdnerWahl?.Invoke(); }

        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null)
        {
            Zustand z;
            if (EntryIDItem == null || !_app.Gespeichert.TryGetValue(EntryIDItem, out z)
                || (EntryIDStore is string s && z.Ordner != null && z.Ordner.Store.StoreID != s))
                throw new COMException("Das Element wurde nicht gefunden.", unchecked((int)0x8004010F));
            return new MailItem(_app, z.Kopie());
        }

        /// <summary>
        /// Accepts only IDs whose hex digits decode as UTF-8 text beginning "SMTP:" (the form this
        /// stub puts in a store's owner property) and throws for any other ID, while Outlook
        /// resolves any address entry ID.
        /// </summary>
        public AddressEntry GetAddressEntryFromID(string ID)
        {
            var bytes = new byte[ID.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(ID.Substring(i * 2, 2), 16);
            string text = Encoding.UTF8.GetString(bytes);
            if (!text.StartsWith("SMTP:")) throw new COMException("Unbekannte Eintrags-ID.");
            return new AddressEntry(text.Substring(5));
        }
    }

    public class Stores : IEnumerable
    {
        private readonly List<Store> _liste;
        internal Stores(List<Store> liste) { _liste = liste; }
        public int Count => _liste.Count;
        public Store this[object Index] => _liste[Convert.ToInt32(Index) - 1];
        public IEnumerator GetEnumerator() { return _liste.GetEnumerator(); }
    }

    public class Store
    {
        internal const string Eigentuemer = "http://schemas.microsoft.com/mapi/proptag/0x661B0102";
        private static int _zaehler;
        internal readonly Folder Posteingang, Gesendet;

        internal Store(NameSpace session, string adresse)
        {
            Session = session;
            DisplayName = adresse;
            StoreID = "STORE" + (++_zaehler).ToString("X4") + adresse;
            Posteingang = new Folder(this, "Posteingang");
            Gesendet = new Folder(this, "Gesendete Elemente");
            // Only this one property is set, so GetProperty for any other schema name on a store
            // throws here, where a real store answers many more.
            PropertyAccessor = new PropertyAccessor(new Dictionary<string, object>
            {
                { Eigentuemer, Encoding.UTF8.GetBytes("SMTP:" + adresse) }
            });
        }

        public NameSpace Session { get; }
        public string DisplayName { get; }
        public string StoreID { get; }
        /// <summary>Host: the store's server cannot be reached; Restrict on its folders fails.</summary>
        public bool Getrennt { get; set; }
        public PropertyAccessor PropertyAccessor { get; }

        public Folder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            // Any folder type other than the inbox gives the Sent folder here, while Outlook
            // returns the requested default folder.
            return FolderType == OlDefaultFolders.olFolderInbox ? Posteingang : Gesendet;
        }
    }

    public class Folder
    {
        internal readonly List<string> Inhalt = new List<string>();
        internal readonly List<Items> Beobachter = new List<Items>();

        internal Folder(Store store, string name)
        {
            Store = store;
            Name = name;
            EntryID = store.Session.App.NeueKennung();
        }

        public string Name { get; }
        public string EntryID { get; }
        public Store Store { get; }
        public NameSpace Session => Store.Session;
        public Items Items => new Items(this, null);

        public Table GetTable(object Filter, object TableContents)
        {
            // Filter and TableContents are ignored: the table holds every item in the folder,
            // while Outlook restricts the rows to those matching the filter.
            return new Table(Inhalt.Select(k => Session.App.Gespeichert[k]).ToList());
        }

        /// <summary>Files a saved copy of the state here and raises ItemAdd.</summary>
        internal MailItem Ablegen(Zustand z)
        {
            z.Ordner = this;
            z.EntryID = null;
            z.Stand = 0;
            var mail = new MailItem(Session.App, z);
            mail.Save();
            foreach (Items beobachter in Beobachter.ToList()) beobachter.Melden(mail.Session.GetItemFromID(mail.EntryID));
            return (MailItem)Session.GetItemFromID(mail.EntryID);
        }
    }

    public class Items
    {
        private readonly Folder _ordner;
        private readonly List<string> _auswahl;
        private ItemsEvents_ItemAddEventHandler _itemAdd;

        internal Items(Folder ordner, List<string> auswahl) { _ordner = ordner; _auswahl = auswahl; }

        private List<string> Kennungen => _auswahl ?? _ordner.Inhalt;
        public int Count => Kennungen.Count;
        public object this[object Index] => _ordner.Session.GetItemFromID(Kennungen[Convert.ToInt32(Index) - 1]);

        public event ItemsEvents_ItemAddEventHandler ItemAdd
        {
            // Registering adds this Items to the folder's observers, which keeps it alive, so
            // ItemAdd keeps firing after the caller drops its reference; in Outlook the event
            // stops once the Items object is garbage-collected.
            add { _itemAdd += value; if (!_ordner.Beobachter.Contains(this)) _ordner.Beobachter.Add(this); }
            remove { _itemAdd -= value; }
        }

        internal void Melden(object eintrag) { _itemAdd?.Invoke(eintrag); }

        /// <summary>Evaluates filters of the form "[ReceivedTime] &gt;= 'date'" (date in the culture's "g" form).</summary>
        public Items Restrict(string Filter)
        {
            if (_ordner.Store.Getrennt) throw new COMException("Der Server des Postfachs ist nicht erreichbar.");
            Match m = Regex.Match(Filter, @"^\s*\[(\w+)\]\s*(>=|<=|>|<|=)\s*'([^']*)'\s*$");
            if (!m.Success) throw new COMException("Bedingung ist ungültig: " + Filter);
            DateTime grenze = DateTime.ParseExact(m.Groups[3].Value, "g", CultureInfo.CurrentCulture);
            var treffer = new List<string>();
            foreach (string k in Kennungen)
            {
                Zustand z = _ordner.Session.App.Gespeichert[k];
                DateTime wert;
                switch (m.Groups[1].Value)
                {
                    case "ReceivedTime": wert = z.ReceivedTime; break;
                    case "SentOn": wert = z.SentOn; break;
                    default: throw new COMException("Unbekannte Eigenschaft: " + m.Groups[1].Value);
                }
                wert = new DateTime(wert.Year, wert.Month, wert.Day, wert.Hour, wert.Minute, 0);
                int v = wert.CompareTo(grenze);
                bool ja = m.Groups[2].Value == ">=" ? v >= 0 : m.Groups[2].Value == "<=" ? v <= 0
                        : m.Groups[2].Value == ">" ? v > 0 : m.Groups[2].Value == "<" ? v < 0 : v == 0;
                if (ja) treffer.Add(k);
            }
            return new Items(_ordner, treffer);
        }
    }

    public class Table
    {
        private readonly List<Zustand> _zeilen;
        private int _pos;
        internal Table(List<Zustand> zeilen) { _zeilen = zeilen; }
        public bool EndOfTable => _pos >= _zeilen.Count;
        public Row GetNextRow() { return new Row(_zeilen[_pos++]); }
    }

    public class Row
    {
        private readonly Zustand _z;
        internal Row(Zustand z) { _z = z; }
        /// <summary>
        /// Only the EntryID and MessageClass columns give values; every other column name gives
        /// null, while a real Outlook table returns the values of its columns.
        /// </summary>
        public object this[object Index] => (string)Index == "EntryID" ? _z.EntryID : (string)Index == "MessageClass" ? _z.Klasse : (object)null;
    }

    public class MailItem
    {
        private readonly Application _app;
        internal Zustand Daten;

        internal MailItem(Application app, Zustand daten) { _app = app; Daten = daten; }

        public Application Application => _app;
        public NameSpace Session => _app.Session;
        public object Parent => Daten.Ordner;
        public string EntryID => Daten.EntryID;
        public string Subject { get => Daten.Betreff; set => Daten.Betreff = value; }
        public string MessageClass { get => Daten.Klasse; set => Daten.Klasse = value; }
        public string Categories { get => Daten.Kategorien; set => Daten.Kategorien = value; }
        public OlBodyFormat BodyFormat { get => Daten.Format; set => Daten.Format = value; }
        public DateTime ReceivedTime => Daten.ReceivedTime;
        public DateTime SentOn => Daten.SentOn;
        public string SenderEmailAddress => Daten.Absender;
        public string Body { get => Daten.Text; set => Daten.Text = value ?? ""; }

        /// <summary>Setting the HTML body also sets Body to its text, as Outlook does.</summary>
        public string HTMLBody
        {
            get => Daten.Html;
            set
            {
                Daten.Html = value ?? "";
                string text = Regex.Replace(Daten.Html, @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"<br\s*/?>|</(p|div|pre|tr|h\d)>", "\r\n", RegexOptions.IgnoreCase);
                Daten.Text = System.Net.WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", "")).Trim();
            }
        }

        public Recipients Recipients => new Recipients(Daten.Empfaenger);
        public Attachments Attachments => new Attachments(Daten.Anhaenge);
        public UserProperties UserProperties => new UserProperties(Daten.Benutzerfelder);
        public PropertyAccessor PropertyAccessor => new PropertyAccessor(Daten.Eigenschaften);
        /// <summary>
        /// Always the current user's account and read-only here, while Outlook lets the sending
        /// account be set.
        /// </summary>
        public Account SendUsingAccount => new Account(Session.CurrentUser.Address);

        /// <summary>Stores this copy; an item changed meanwhile by another copy cannot be saved.</summary>
        public void Save()
        {
            Zustand alt;
            if (Daten.EntryID == null)
            {
                Daten.EntryID = _app.NeueKennung();
                if (Daten.Ordner != null) Daten.Ordner.Inhalt.Add(Daten.EntryID);
            }
            else if (_app.Gespeichert.TryGetValue(Daten.EntryID, out alt) && alt.Stand != Daten.Stand)
            {
                throw new COMException("Das Element wurde zwischenzeitlich geändert.", unchecked((int)0x80040109));
            }
            Daten.Stand++;
            _app.Gespeichert[Daten.EntryID] = Daten.Kopie();
        }

        public void Close(OlInspectorClose SaveMode)
        {
            // olPromptForSave is treated like olDiscard, with no prompt: unsaved changes are
            // dropped by reloading the stored copy, while Outlook asks the user whether to save.
            if (SaveMode == OlInspectorClose.olSave) { Save(); return; }
            Zustand gespeichert;
            if (Daten.EntryID != null && _app.Gespeichert.TryGetValue(Daten.EntryID, out gespeichert))
                Daten = gespeichert.Kopie();
        }

        public void Send() { _app.Senden(this); }

        /// <summary>The message as Outlook's transport sends it.</summary>
        internal MimeMessage AlsMime()
        {
            var nachricht = new MimeMessage();
            nachricht.From.Add(MailboxAddress.Parse(Daten.Absender));
            foreach (string e in Daten.Empfaenger) nachricht.To.Add(MailboxAddress.Parse(e));
            nachricht.Subject = Daten.Betreff ?? "";
            nachricht.Date = Daten.SentOn;
            AnhangDaten mime = Daten.Anhaenge.Count == 1 ? Daten.Anhaenge[0] : null;
            if ((Daten.Klasse ?? "").Contains(".SMIME") && mime != null
                && mime.Eigenschaften.ContainsKey("http://schemas.microsoft.com/mapi/proptag/0x370E001F"))
            {
                nachricht.Body = MimeEntity.Load(new MemoryStream(mime.Bytes));
                return nachricht;
            }
            var koerper = new BodyBuilder();
            if (Daten.Format == OlBodyFormat.olFormatHTML && Daten.Html != "") koerper.HtmlBody = Daten.Html;
            else koerper.TextBody = Daten.Text;
            foreach (AnhangDaten a in Daten.Anhaenge) koerper.Attachments.Add(a.Name, a.Bytes);
            nachricht.Body = koerper.ToMessageBody();
            return nachricht;
        }
    }

    public class Attachments : IEnumerable
    {
        private readonly List<AnhangDaten> _liste;
        internal Attachments(List<AnhangDaten> liste) { _liste = liste; }
        public int Count => _liste.Count;
        public Attachment this[object Index] => new Attachment(_liste, _liste[Convert.ToInt32(Index) - 1]);
        public IEnumerator GetEnumerator() { return _liste.Select(a => new Attachment(_liste, a)).ToList().GetEnumerator(); }

        /// <summary>olOLE stands for an object embedded in the editor: it is sent, but cannot be saved as a file.</summary>
        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            string pfad = (string)Source;
            var a = new AnhangDaten { Name = DisplayName as string ?? Path.GetFileName(pfad), Bytes = File.ReadAllBytes(pfad),
                                      Art = Type is OlAttachmentType art ? art : OlAttachmentType.olByValue };
            _liste.Add(a);
            return new Attachment(_liste, a);
        }
    }

    public class Attachment
    {
        private readonly List<AnhangDaten> _liste;
        private readonly AnhangDaten _a;
        internal Attachment(List<AnhangDaten> liste, AnhangDaten a) { _liste = liste; _a = a; }
        public string FileName => _a.Name;
        public int Size => _a.Bytes.Length;
        public PropertyAccessor PropertyAccessor => new PropertyAccessor(_a.Eigenschaften);
        public void SaveAsFile(string Path)
        {
            if (_a.Art == OlAttachmentType.olOLE) throw new COMException("Ein eingebettetes Objekt lässt sich nicht als Datei speichern.");
            File.WriteAllBytes(Path, _a.Bytes);
        }
        public void Delete() { _liste.Remove(_a); }
    }

    public class PropertyAccessor
    {
        private readonly Dictionary<string, object> _werte;
        internal PropertyAccessor(Dictionary<string, object> werte) { _werte = werte; }

        public object GetProperty(string SchemaName)
        {
            object wert;
            if (!_werte.TryGetValue(SchemaName, out wert)) throw new COMException("Die Eigenschaft \"" + SchemaName + "\" ist unbekannt.");
            return wert;
        }

        public void SetProperty(string SchemaName, object Value) { _werte[SchemaName] = Value; }

        /// <summary>
        /// Throws at the first name that is unknown, after the names before it are already removed,
        /// and returns null, while Outlook returns an array of error codes, one for each name.
        /// </summary>
        public object DeleteProperties(ref object SchemaNames)
        {
            foreach (object name in (object[])SchemaNames)
                if (!_werte.Remove((string)name)) throw new COMException("Die Eigenschaft \"" + name + "\" ist unbekannt.");
            return null;
        }

        public string BinaryToString(object Value)
        {
            return string.Concat(((byte[])Value).Select(b => b.ToString("X2")));
        }
    }

    public class UserProperties
    {
        private readonly Dictionary<string, object> _werte;
        internal UserProperties(Dictionary<string, object> werte) { _werte = werte; }
        public UserProperty Find(string Name, object Custom = null)
        {
            return _werte.ContainsKey(Name) ? new UserProperty(_werte, Name) : null;
        }

        public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null)
        {
            if (!_werte.ContainsKey(Name)) _werte[Name] = "";
            return new UserProperty(_werte, Name);
        }
    }

    public class UserProperty
    {
        private readonly Dictionary<string, object> _werte;
        internal UserProperty(Dictionary<string, object> werte, string name) { _werte = werte; Name = name; }
        public string Name { get; }
        public object Value { get => _werte[Name]; set => _werte[Name] = value; }
        public void Delete() { _werte.Remove(Name); }
    }

    public class Recipients : IEnumerable
    {
        private readonly List<string> _liste;
        internal Recipients(List<string> liste) { _liste = liste; }
        public int Count => _liste.Count;
        /// <summary>
        /// The name is stored unresolved as the address, while Outlook keeps the display name and
        /// resolves the address separately.
        /// </summary>
        public Recipient Add(string Name) { _liste.Add(Name); return new Recipient(Name); }
        public IEnumerator GetEnumerator() { return _liste.Select(a => new Recipient(a)).ToList().GetEnumerator(); }
    }

    public class Recipient
    {
        internal Recipient(string adresse) { Address = adresse; }
        public string Address { get; }
        public AddressEntry AddressEntry => new AddressEntry(Address);
    }

    /// <summary>An SMTP address entry; the stand-in has no Exchange directory.</summary>
    public class AddressEntry
    {
        internal AddressEntry(string adresse)
        {
            Address = adresse;
            PropertyAccessor = new PropertyAccessor(new Dictionary<string, object>
            {
                { "http://schemas.microsoft.com/mapi/proptag/0x39FE001E", adresse }
            });
        }

        public string Address { get; }
        public string Type => "SMTP";
        public OlAddressEntryUserType AddressEntryUserType => OlAddressEntryUserType.olSmtpAddressEntry;
        public PropertyAccessor PropertyAccessor { get; }
        public ExchangeUser GetExchangeUser() { return null; }
    }

    public class ExchangeUser
    {
        public string PrimarySmtpAddress { get; set; }
    }

    public class Account
    {
        internal Account(string adresse) { SmtpAddress = adresse; }
        public string SmtpAddress { get; }
    }

    public class Accounts : IEnumerable
    {
        private readonly List<Account> _liste;
        internal Accounts(List<Account> liste) { _liste = liste; }
        public IEnumerator GetEnumerator() { return _liste.GetEnumerator(); }
    }

    public class Categories : IEnumerable
    {
        private readonly List<Category> _liste = new List<Category>();
        public IEnumerator GetEnumerator() { return _liste.ToList().GetEnumerator(); }

        public Category Add(string Name, object Color = null, object ShortcutKey = null)
        {
            if (_liste.Any(k => k.Name == Name)) throw new COMException("Die Kategorie ist schon vorhanden.");
            var k2 = new Category(Name, Color is OlCategoryColor f ? f : OlCategoryColor.olCategoryColorNone);
            _liste.Add(k2);
            return k2;
        }
    }

    public class Category
    {
        internal Category(string name, OlCategoryColor farbe) { Name = name; Color = farbe; }
        public string Name { get; }
        public OlCategoryColor Color { get; }
    }

    public class Explorers : IEnumerable
    {
        private readonly Application _app;
        private readonly List<Explorer> _liste = new List<Explorer>();
        internal Explorers(Application app) { _app = app; }
        public int Count => _liste.Count;
        public Explorer this[object Index] => _liste[Convert.ToInt32(Index) - 1];
        public IEnumerator GetEnumerator() { return _liste.ToList().GetEnumerator(); }
        public event ExplorersEvents_NewExplorerEventHandler NewExplorer;

        public Explorer Add(object Folder, object DisplayMode = null)
        {
            var fenster = new Explorer((Folder)Folder);
            _liste.Add(fenster);
            NewExplorer?.Invoke(fenster);
            return fenster;
        }
    }

    public class Explorer
    {
        private readonly List<MailItem> _auswahl = new List<MailItem>();
        internal Explorer(Folder ordner) { CurrentFolder = ordner; }
        public Folder CurrentFolder { get; set; }
        public Selection Selection => new Selection(_auswahl.Select(m => (object)m.Session.GetItemFromID(m.EntryID)).ToList());
        public event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;

        public void ClearSelection() { _auswahl.Clear(); SelectionChange?.Invoke(); }
        public void AddToSelection(object Item) { _auswahl.Add((MailItem)Item); SelectionChange?.Invoke(); }
    }

    public class Selection
    {
        private readonly List<object> _liste;
        internal Selection(List<object> liste) { _liste = liste; }
        public int Count => _liste.Count;
        public object this[object Index] => _liste[Convert.ToInt32(Index) - 1];
    }

    /// <summary>
    /// Has no members here, while Outlook's Inspector represents an item's editor window with
    /// members such as CurrentItem.
    /// </summary>
    public class Inspector { }
}
