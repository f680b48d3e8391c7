using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ElveVo.Tests
{
    /// <summary>
    /// Answers the modal dialogs that the add-in opens, in order, as a user would: a timer on the test's
    /// thread ticks inside the dialog's modal loop, records its text and runs the next answer. A dialog
    /// with no answer left is cancelled and recorded as unexpected.
    /// </summary>
    internal sealed class Dialoge : IDisposable
    {
        private readonly Queue<Action<Form>> _antworten;
        private readonly HashSet<Form> _gesehen = new HashSet<Form>();
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 100 };
        internal readonly List<string> Texte = new List<string>();
        internal readonly List<Form> Fenster = new List<Form>();
        internal int Unerwartet;

        internal Dialoge(params Action<Form>[] antworten)
        {
            _antworten = new Queue<Action<Form>>(antworten);
            _timer.Tick += (s, e) => Pruefen();
            _timer.Start();
        }

        private void Pruefen()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!f.Visible || !f.Modal || _gesehen.Contains(f)) continue;
                _gesehen.Add(f);
                Fenster.Add(f);
                Texte.Add(Text(f));
                if (_antworten.Count > 0) _antworten.Dequeue()(f);
                else { Unerwartet++; f.DialogResult = DialogResult.Cancel; }
            }
        }

        /// <summary>The message of a MessageBox (Mono keeps it in a field), else the window's labels.</summary>
        internal static string Text(Form f)
        {
            var feld = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            if (feld != null) return (string)feld.GetValue(f);
            return f.Text + "\n" + string.Join("\n", Alle<Label>(f).Select(l => l.Text));
        }

        internal static IEnumerable<T> Alle<T>(Control c) where T : Control
        {
            foreach (Control k in c.Controls)
            {
                if (k is T t) yield return t;
                foreach (T u in Alle<T>(k)) yield return u;
            }
        }

        /// <summary>Presses a button by its label ("Ja", "Nein", "OK", "Abbrechen" on a MessageBox).</summary>
        internal static Action<Form> Druecken(string knopf)
        {
            return f =>
            {
                if (f.GetType().FullName.Contains("MessageBox"))
                {
                    f.DialogResult = knopf == "Ja" ? DialogResult.Yes : knopf == "Nein" ? DialogResult.No
                                   : knopf == "OK" ? DialogResult.OK : DialogResult.Cancel;
                    return;
                }
                Alle<Button>(f).First(b => b.Text == knopf).PerformClick();
            };
        }

        /// <summary>Types into the dialog's text box, then presses the button.</summary>
        internal static Action<Form> Eingeben(string text, string knopf = "OK")
        {
            return f => { Alle<TextBox>(f).First().Text = text; Druecken(knopf)(f); };
        }

        /// <summary>Lets the test's thread handle its window messages and timers until the condition holds.</summary>
        internal static bool Warten(Func<bool> bis, double sekunden = 20)
        {
            DateTime ende = DateTime.Now.AddSeconds(sekunden);
            while (!bis())
            {
                if (DateTime.Now > ende) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose() { _timer.Stop(); _timer.Dispose(); }
    }
}
