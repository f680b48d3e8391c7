/*
 * Looks for a newer setup on a download page and, on request, downloads and starts it after
 * checking its signature. Pruefen fetches the page from the configured server or the built-in base
 * address, picks the highest version among the setup file names and compares it with the running
 * assembly. Problems come back as text in UpdateInfo.Fehler instead of as exceptions.
 * HerunterladenUndStarten saves the setup to the temp folder and starts it only when both the
 * certificate tests and WinVerifyTrust pass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace ElveVo
{
    /// <summary>
    /// Result of Pruefen; when Fehler is set the check did not finish and Verfuegbar stays false.
    /// </summary>
    internal class UpdateInfo
    {
        internal bool Verfuegbar;
        internal Version NeueVersion;
        internal string InstallerUrl;
        internal string Fehler;
    }

    /// <summary>
    /// Prüft die Download-Seite auf eine neuere Version.
    /// </summary>
    internal static class Update
    {
        private const string BasisUrl = "https://pgp.example";

        internal static Version EigeneVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        internal static UpdateInfo Pruefen()
        {
            var info = new UpdateInfo();
            try
            {
                // This setting applies to the whole process, not only to this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // A trailing slash in the setting is removed so that paths can be appended with a
                // single "/".
                string basis = string.IsNullOrWhiteSpace(Einstellungen.Aktuell.UpdateServerUrl) ? BasisUrl : Einstellungen.Aktuell.UpdateServerUrl.TrimEnd('/');
                string html = Holen(basis + "/");

                Version beste = null;
                string datei = null;
                // A page listing ElveVo-Setup-1.2.9.exe and ElveVo-Setup-1.10.0.exe yields 1.10.0,
                // because the groups are compared as numbers, not as text; datei keeps the matched
                // name in the page's own casing.
                foreach (Match m in Regex.Matches(html, @"ElveVo-Setup-(\d+)\.(\d+)\.(\d+)\.exe", RegexOptions.IgnoreCase))
                {
                    var v = new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
                    if (beste == null || v > beste) { beste = v; datei = m.Value; }
                }
                if (beste == null) { info.Fehler = "Auf der Download-Seite wurde kein Setup gefunden."; return info; }

                info.NeueVersion = beste;
                info.InstallerUrl = basis + "/download/" + datei;
                // Only Major, Minor and Build are compared; the fourth part of the running version
                // is ignored.
                info.Verfuegbar = KleinerAls(EigeneVersion, beste);
                return info;
            }
            catch (Exception ex)
            {
                info.Fehler = "Der Updateserver ist nicht erreichbar: " + ex.Message;
                return info;
            }
        }

        private static string Holen(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            // The limit is 15000 ms for connecting and receiving the response headers.
            req.Timeout = 15000;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var st = new StreamReader(resp.GetResponseStream()))
                return st.ReadToEnd();
        }

        /// <summary>Lädt das Setup und führt es aus. Null bei Erfolg, sonst die Fehlermeldung.</summary>
        internal static string HerunterladenUndStarten(string installerUrl)
        {
            // The name is fixed, so each download overwrites the previous one.
            string ziel = Path.Combine(Path.GetTempPath(), "ElveVo-Update.exe");
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (var wc = new WebClient())
                    wc.DownloadFile(installerUrl, ziel);

                // Vor dem Start prüfen, dass das Setup auch wirklich vom Hersteller signiert ist.
                if (!VonFensabexSigniert(ziel))
                    return "Das heruntergeladene Update ist nicht gültig signiert und wird "
                         + "aus Sicherheitsgründen NICHT ausgeführt.";

                // Process.Start launches the installer and returns without waiting for it.
                Process.Start(ziel);
                Protokoll.Schreiben("Update gestartet von " + installerUrl);
                return null;
            }
            catch (Exception ex)
            {
                return "Das Update konnte nicht geladen werden: " + ex.Message;
            }
        }

        /// <summary>
        /// Prüft die Signatur der Setup-Datei vor dem Start: dass sie zur Datei passt, dazu
        /// Aussteller, Inhaber und eine Kette bis zu einer vertrauenswürdigen Stammzertifizierungsstelle.
        /// </summary>
        private static bool VonFensabexSigniert(string datei)
        {
            try
            {
                // CreateFromSignedFile throws when the file carries no signature, and the catch
                // turns that into false.
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(datei));
                // Issuer and subject are tested by case-insensitive substring matches on their
                // full distinguished names.
                bool issuer = cert.Issuer.IndexOf("Certum", StringComparison.OrdinalIgnoreCase) >= 0;
                bool subject = cert.Subject.IndexOf("Mirilin", StringComparison.OrdinalIgnoreCase) >= 0;
                var kette = new X509Chain();
                kette.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                kette.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
                // Build succeeds only if a chain to a trusted root can be formed; expiry is
                // ignored by the flag above, and revocation is not checked.
                bool vertrauenswuerdig = kette.Build(cert);
                // All four tests must hold; the certificate tests alone do not show that the file
                // content matches the signature.
                bool unveraendert = SignaturPasstZurDatei(datei);
                return issuer && subject && vertrauenswuerdig && unveraendert;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// WinVerifyTrust prüft die Authenticode-Signatur selbst, also ob der signierte Hash zur Datei
        /// passt. Ohne Oberfläche und ohne Sperrlisten; ein abgelaufenes Zertifikat gilt wie in der
        /// Kette oben weiter.
        /// </summary>
        private static bool SignaturPasstZurDatei(string datei)
        {
            // The file info is copied to unmanaged memory because the trust data refers to it by
            // pointer; the path string is marshalled into that block along with it.
            var info = new WintrustDateiInfo { cbStruct = Marshal.SizeOf(typeof(WintrustDateiInfo)), pcwszFilePath = datei };
            IntPtr zeiger = Marshal.AllocHGlobal(info.cbStruct);
            Marshal.StructureToPtr(info, zeiger, false);
            try
            {
                var daten = new WintrustDaten
                {
                    cbStruct = Marshal.SizeOf(typeof(WintrustDaten)),
                    dwUIChoice = 2,          // WTD_UI_NONE
                    fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                    dwUnionChoice = 1,       // WTD_CHOICE_FILE
                    pFile = zeiger,
                    dwProvFlags = 0x10       // WTD_REVOCATION_CHECK_NONE
                };
                Guid aktion = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
                int ergebnis = WinVerifyTrust(IntPtr.Zero, ref aktion, ref daten);
                // Zero means the signature verified; any other result except the
                // expired-certificate code counts as a failure.
                return ergebnis == 0 || ergebnis == unchecked((int)0x800B0101); // CERT_E_EXPIRED
            }
            finally
            {
                // DestroyStructure releases the marshalled path string before the block itself is
                // freed.
                Marshal.DestroyStructure(zeiger, typeof(WintrustDateiInfo));
                Marshal.FreeHGlobal(zeiger);
            }
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr fenster, ref Guid aktion, ref WintrustDaten daten);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WintrustDateiInfo
        {
            internal int cbStruct;
            internal string pcwszFilePath;
            internal IntPtr hFile, pgKnownSubject;
        }

        /// <summary>
        /// Fields follow the native structure's order; cbStruct carries this struct's size so the
        /// call can tell which layout it receives.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WintrustDaten
        {
            internal int cbStruct;
            internal IntPtr pPolicyCallbackData, pSIPClientData;
            internal int dwUIChoice, fdwRevocationChecks, dwUnionChoice;
            internal IntPtr pFile;
            internal int dwStateAction;
            internal IntPtr hWVTStateData, pwszURLReference;
            internal int dwProvFlags, dwUIContext;
        }

        /// <summary>
        /// Each version is packed into one number: 1.2.3 becomes 1002003 and 1.10.0 becomes
        /// 1010000, so the second is larger; an undefined Build of -1 counts as 0.
        /// </summary>
        private static bool KleinerAls(Version a, Version b)
        {
            int la = a.Major * 1000000 + a.Minor * 1000 + Math.Max(a.Build, 0);
            int lb = b.Major * 1000000 + b.Minor * 1000 + Math.Max(b.Build, 0);
            return la < lb;
        }
    }
}
