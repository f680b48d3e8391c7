using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using MimeKit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace ElveVo
{
    /// <summary>
    /// Übernimmt verschlüsselte Mails automatisch, solange Outlook offen ist.
    ///
    /// - neue Mails in überwachten Ordnern gehen an MailEntschluessler.Verarbeite;
    ///   bei geteilten Postfächern ohne Automatik erst nach einer kurzen, zufälligen
    ///   Wartezeit
    /// - eine einzeln angeklickte Mail wird ebenfalls geprüft
    /// - der Kontrolldurchlauf geht die Posteingänge seit der letzten Kontrolle durch
    /// - nach dem Absenden werden die Gesendet-Ordner eine Zeit lang zusätzlich geprüft
    /// </summary>
    internal class PostfachUeberwachung
    {
        /// <summary>Ein Vorgang aus der Warteschlange: Er ist fällig, sobald seine Zeit vorbei ist.</summary>
        private class Wartend
        {
            /// <summary>
            /// EntryID and StoreID are kept rather than the MailItem, so no COM reference stays
            /// open while the entry waits; the mail is looked up again when it falls due.
            /// </summary>
            internal string Kennung;
            internal string PostfachKennung;
            internal DateTime Faellig;
        }

        private readonly List<Outlook.Items> _ueberwachteOrdner = new List<Outlook.Items>();
        private readonly List<Outlook.Folder> _posteingaenge = new List<Outlook.Folder>();
        private readonly List<Outlook.Folder> _gesendetOrdner = new List<Outlook.Folder>();
        private Outlook.Application _anwendung;
        private System.Windows.Forms.Timer _kontrollTimer;
        private DateTime? _letzteKontrolle;
        private const int ErsteKontrolleTage = 3;    // erste Kontrolle: so viele Tage zurück
        private const int UeberlappungMinuten = 10;  // jede weitere Runde überlappt die letzte Prüfung
        private DateTime _nachVersandBis = DateTime.MinValue;
        private System.Windows.Forms.Timer _nachVersandTimer;
        private const int NachVersandMinuten = 15;
        private Outlook.Explorers _explorerListe;
        private readonly List<Outlook.Explorer> _explorer = new List<Outlook.Explorer>();
        private readonly List<Wartend> _warteschlange = new List<Wartend>();
        private System.Windows.Forms.Timer _auswahlTimer;
        private Outlook.Explorer _auswahlExplorer;
        private System.Windows.Forms.Timer _warteTimer;
        private readonly Random _zufall = new Random();

        // Alle Posteingänge und Gesendet-Ordner anmelden, Explorer beobachten, Timer anwerfen.
        internal void Starten(Outlook.Application anwendung)
        {
            _anwendung = anwendung;
            foreach (Outlook.Store postfach in anwendung.Session.Stores)
            {
                try
                {
                    var eingang = (Outlook.Folder)postfach.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
                    // The Items object is kept in the list, otherwise its ItemAdd event dies with it.
                    Outlook.Items eintraege = eingang.Items;
                    eintraege.ItemAdd += eintrag => NeuerEintrag(eintrag, postfach);
                    _ueberwachteOrdner.Add(eintraege);
                    _posteingaenge.Add(eingang);
                    _gesendetOrdner.Add((Outlook.Folder)postfach.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderSentMail));
                }
                catch (Exception ex)
                {
                    Protokoll.Schreiben("Hinweis: Postfach wird nicht überwacht: " + ex.Message);
                }
            }

            _explorerListe = anwendung.Explorers;
            foreach (Outlook.Explorer fenster in _explorerListe) { ExplorerAnmelden(fenster); }
            _explorerListe.NewExplorer += ExplorerAnmelden;

            _auswahlTimer = new System.Windows.Forms.Timer { Interval = 500 };
            _auswahlTimer.Tick += (s, e) => { _auswahlTimer.Stop(); AngeklickteMailPruefen(); };
            _warteTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _warteTimer.Tick += (s, e) => WarteschlangeAbarbeiten();
            _nachVersandTimer = new System.Windows.Forms.Timer { Interval = 60 * 1000 };
            _nachVersandTimer.Tick += (s, e) => NachVersandSchritt();
            // Die erste Kontrolle kurz nach dem Start, danach alle 5 Minuten.
            _kontrollTimer = new System.Windows.Forms.Timer { Interval = 10 * 1000 };
            _kontrollTimer.Tick += (s, e) => { _kontrollTimer.Interval = 5 * 60 * 1000; Kontrolldurchlauf(); };
            _kontrollTimer.Start();
        }

        private void ExplorerAnmelden(Outlook.Explorer fenster)
        {
            _explorer.Add(fenster);
            fenster.SelectionChange += () => AuswahlGeaendert(fenster);
        }

        // Neue Mail in einem Ordner. Bei einem geteilten Postfach ohne Automatik wird sie
        // nicht sofort verarbeitet, sondern nach einer zufälligen Wartezeit von 5 bis 30
        // Sekunden; sonst geht sie direkt an die Entschlüsselung.
        // "postfach" ist das Postfach, zu dem der Ordner des Eintrags gehoert.
        private void NeuerEintrag(object eintrag, Outlook.Store postfach)
        {
            // Anything in the folder that is not a MailItem is ignored.
            var mail = eintrag as Outlook.MailItem;
            if (mail == null) { return; }
            bool automatik;
            if (!Zustaendigkeit.DarfAutomatisch(postfach, out automatik)) { return; }
            // fremdes Postfach ohne Automatik: in die Warteschlange
            if (!automatik && IstGeteilt(postfach))
            {
                try
                {
                    _warteschlange.Add(new Wartend
                    {
                        Kennung = mail.EntryID,
                        PostfachKennung = postfach.StoreID,
                        Faellig = DateTime.Now.AddSeconds(_zufall.Next(5, 31))
                    });
                    // The timer is only started if it is idle, so an earlier entry keeps its own
                    // due time.
                    if (!_warteTimer.Enabled) { _warteTimer.Start(); }
                }
                catch { }
                return;
            }
            MailEntschluessler.Verarbeite(mail);
        }

        private static bool IstGeteilt(Outlook.Store postfach)
        {
            string adresse = Zustaendigkeit.PostfachAdresse(postfach);
            // A null own address counts as empty. A store with an empty address never counts as
            // shared.
            string ich = (Zustaendigkeit.MeineAdresse ?? "").Trim().ToLowerInvariant();
            return adresse != "" && adresse != ich;
        }

        // Schaut in die Warteschlange: Was faellig ist, geht dran, der Rest bleibt fuer
        // den naechsten Takt stehen.
        private void WarteschlangeAbarbeiten()
        {
            // While a decryption is running, the whole tick is skipped. The queue stays unchanged
            // and the timer keeps running.
            if (MailEntschluessler.InArbeit) { return; }
            DateTime jetzt = DateTime.Now;
            // The loop runs backwards so RemoveAt does not shift entries that have not been
            // visited yet.
            for (int i = _warteschlange.Count - 1; i >= 0; i--)
            {
                Wartend w = _warteschlange[i];
                if (w.Faellig > jetzt) { continue; }
                // The entry is removed before processing, so one that cannot be found or fails is
                // not tried again.
                _warteschlange.RemoveAt(i);
                object eintrag = null;
                try
                {
                    eintrag = _anwendung.Session.GetItemFromID(w.Kennung, w.PostfachKennung);
                    var mail = eintrag as Outlook.MailItem;
                    if (mail != null) { MailEntschluessler.Verarbeite(mail); }
                }
                catch { }
                finally { ComFreigabe.Freigeben(eintrag); }
                // Verarbeite may leave work running; later due entries then wait for the next
                // tick.
                if (MailEntschluessler.InArbeit) { break; } // Rest im naechsten Takt
            }
            // The timer only stops once the queue is empty, including entries that are not yet
            // due.
            if (_warteschlange.Count == 0) { _warteTimer.Stop(); }
        }

        // Auswahlwechsel im Explorer: der Timer wird neu gestartet, damit schnelle
        // Wechsel zusammengefasst werden.
        private void AuswahlGeaendert(Outlook.Explorer fenster)
        {
            _auswahlExplorer = fenster;
            // Stop followed by Start restarts the full interval, so only the last of several quick
            // changes gets through.
            _auswahlTimer.Stop();
            _auswahlTimer.Start();
        }

        private void AngeklickteMailPruefen()
        {
            if (MailEntschluessler.InArbeit) { return; }
            Outlook.Selection auswahl = null;
            object eintrag = null;
            try
            {
                if (_auswahlExplorer == null) { return; }
                auswahl = _auswahlExplorer.Selection;
                // mehrere markierte Mails auf einmal: nicht eigenmächtig losarbeiten
                if (auswahl == null || auswahl.Count != 1) { return; }
                eintrag = auswahl[1];
                var mail = eintrag as Outlook.MailItem;
                if (mail != null) { MailEntschluessler.Verarbeite(mail); }
            }
            catch { }
            finally { ComFreigabe.Freigeben(eintrag); ComFreigabe.Freigeben(auswahl); }
        }

        /// <summary>
        /// Kontrolle: jede Mail in den Posteingaengen ab dem letzten Durchgang, ueberlappt
        /// um einige Minuten Puffer.
        /// </summary>
        internal void Kontrolldurchlauf() { Kontrolldurchlauf(false); }
        /// <summary>vollstaendig: immer die ganze erste Kontrolle (3 Tage), egal was letztes Mal
        /// war.</summary>
        internal void Kontrolldurchlauf(bool vollstaendig)
        {
            Zustaendigkeit.Aktualisieren();
            Zustaendigkeit.LebenszeichenSchreiben();
            DateTime jetzt = DateTime.Now;
            // Example: if the last check was at 10:00, this round reads from 9:50. On the first
            // run, or when vollstaendig is set, it reads from now minus 3 days.
            DateTime von = vollstaendig || _letzteKontrolle == null
                ? jetzt.AddDays(-ErsteKontrolleTage)
                : _letzteKontrolle.Value.AddMinutes(-UeberlappungMinuten);
            // "g" is the culture's short date and time, so the filter works only to the minute.
            string filter = "[ReceivedTime] >= '" + von.ToString("g") + "'";
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int geprueft = 0;
            bool unvollstaendig = false;
            foreach (Outlook.Folder ordner in _posteingaenge)
            {
                // Zustaendigkeit fuer JEDEN Ordner selbst nachschauen;
                // Store defensiv auflösen, falls Outlook ihn nicht liefert
                bool automatik;
                Outlook.Store eigner = null;
                try { eigner = ordner.Store; } catch { }
                // If the store cannot be read, the folder is checked without the permission check.
                if (eigner != null && !Zustaendigkeit.DarfAutomatisch(eigner, out automatik)) { continue; }
                int davon = OrdnerNachpruefen(ordner, filter);
                // -1 means the folder was not checked. Its mails are not counted, and the time
                // mark stays where it was.
                if (davon < 0) { unvollstaendig = true; }
                else { geprueft += davon; }
            }
            sw.Stop();
            // Zeitmarke nur setzen wenn ALLE Ordner geprueft wurden - sonst muss der naechste
            // Durchgang nachholen
            if (!unvollstaendig) { _letzteKontrolle = jetzt; }
            Protokoll.Schreiben("Kontrolle: " + geprueft + " Mails seit " + von.ToString("dd.MM. HH:mm")
                + " geprüft in " + sw.Elapsed.TotalSeconds.ToString("0.0") + " Sekunden"
                + (unvollstaendig ? " (nicht alle Ordner, Kennwortfenster war offen oder Ordner nicht lesbar)." : "."));
        }

        // Nach dem Absenden: 15 Minuten lang zusaetzlich die Gesendet-Ordner pruefen.
        internal void NachVersandPruefen()
        {
            // Every send pushes the end 15 minutes from now, even while the timer is already
            // running.
            _nachVersandBis = DateTime.Now.AddMinutes(NachVersandMinuten);
            if (_nachVersandTimer != null && !_nachVersandTimer.Enabled)
            {
                _nachVersandTimer.Start();
            }
        }

        private void NachVersandSchritt()
        {
            if (DateTime.Now > _nachVersandBis)
            {
                _nachVersandTimer.Stop();
                return;
            }
            // The filter looks back 30 minutes on every step, which is longer than the 15-minute
            // window.
            string filter = "[SentOn] >= '" + DateTime.Now.AddMinutes(-30).ToString("g") + "'";
            foreach (Outlook.Folder ordner in _gesendetOrdner)
            {
                OrdnerNachpruefen(ordner, filter);
            }
        }

        // Nur die per Restrict gefilterten Eintraege durchgehen; jeder wird gleich
        // wieder freigegeben.
        // -1: die Vorgänge wurden NICHT abgearbeitet (Entschlüsselung lief schon oder Ordner
        // nicht lesbar) - der Ordner muss beim nächsten Durchgang mit allen seinen Mails neu dran.
        private static int OrdnerNachpruefen(Outlook.Folder ordner, string filter)
        {
            // Returns -1 without touching the folder, so the caller treats it as not checked.
            if (MailEntschluessler.InArbeit) { return -1; }
            Outlook.Items alle = null;
            Outlook.Items treffer = null;
            int anzahl = 0;
            try
            {
                alle = ordner.Items;
                treffer = alle.Restrict(filter);
                anzahl = treffer.Count;
                // Outlook collections are 1-based. The count is read once, before the loop.
                for (int i = 1; i <= anzahl; i++)
                {
                    object eintrag = null;
                    try
                    {
                        eintrag = treffer[i];
                        var mail = eintrag as Outlook.MailItem;
                        if (mail != null) { MailEntschluessler.Verarbeite(mail); }
                    }
                    finally
                    {
                        ComFreigabe.Freigeben(eintrag);
                    }
                }
            }
            catch (Exception ex)
            {
                Protokoll.Schreiben("Hinweis: Kontrolldurchlauf gestört: " + ex.Message);
                anzahl = -1;
            }
            finally
            {
                ComFreigabe.Freigeben(treffer);
                ComFreigabe.Freigeben(alle);
                // Forces finalization of runtime wrappers that were not released explicitly, such
                // as the MailItem cast.
                ComFreigabe.Aufraeumen();
            }
            // This is the number of filter hits, including entries that are not mails. It is -1 if
            // the folder failed, so the caller does not count it as checked.
            return anzahl;
        }

        internal void Beenden()
        {
            if (_kontrollTimer != null) { _kontrollTimer.Stop(); }
            if (_nachVersandTimer != null) { _nachVersandTimer.Stop(); }
            if (_auswahlTimer != null) { _auswahlTimer.Stop(); }
            if (_warteTimer != null) { _warteTimer.Stop(); }
        }
    }

    internal static class ComFreigabe
    {
        // Jedes Outlook-Objekt (MailItem, Folder, Attachment, Items, PropertyAccessor, ...)
        // ist eine COM-Referenz. Wer ein Objekt ohne Freigabe liegenläßt, hält die
        // COM-Verbindung im Outlook-Prozeß offen.
        internal static void Freigeben(object objekt)
        {
            try
            {
                if (objekt != null && Marshal.IsComObject(objekt))
                {
                    // ReleaseComObject lowers the wrapper's count; the object must not be used
                    // afterwards.
                    Marshal.ReleaseComObject(objekt);
                }
            }
            catch { }
        }

        // Raeumt auf und finalisiert die letzten Restobjekte.
        internal static void Aufraeumen()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
