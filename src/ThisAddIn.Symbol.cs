/*
 * Loads the embedded logo icon once and applies it to forms as their window icon; if the resource
 * is missing or unreadable, forms keep their default icon.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ElveVo
{
    /// <summary>
    /// Das Programmlogo als Fenstersymbol.
    /// </summary>
    internal static class Symbol
    {
        private static Icon _icon;

        /// <summary>Das fertige Icon – einmal gebaut, beliebig oft verwendet.</summary>
        internal static Icon Icon
        {
            get
            {
                // A missing or failed load leaves _icon null, so the resource is tried again on
                // the next read.
                if (_icon == null)
                {
                    try
                    {
                        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ElveVo.Logo.ico"))
                            if (s != null) _icon = new Icon(s);
                    }
                    catch { }
                }
                return _icon;
            }
        }

        /// <summary>Setzt das Logo als Fenstersymbol.</summary>
        internal static void Setze(Form form)
        {
            if (Icon != null)
            {
                form.Icon = Icon;
                form.ShowIcon = true;
            }
        }
    }
}
