// Stand-in for the maker's licence server and update server, on 127.0.0.1 only.
// POST /api/aktivieren: the licence server; it refuses every key.
// GET /: the download page, one link download/NAME for each file in the download folder;
// GET /download/NAME: that file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Hersteller
{
    public static class Server
    {
        public static void Main(string[] args)
        {
            HttpListener dienst = Starten(int.Parse(args[0]), args.Length > 1 ? args[1] : ".");
            Console.WriteLine("Hersteller-Server läuft auf http://127.0.0.1:" + args[0] + "/");
            while (dienst.IsListening) System.Threading.Thread.Sleep(1000);
        }

        public static HttpListener Starten(int port, string downloadOrdner)
        {
            var dienst = new HttpListener();
            dienst.Prefixes.Add("http://127.0.0.1:" + port + "/");
            dienst.Start();
            new System.Threading.Thread(() =>
            {
                while (dienst.IsListening)
                {
                    HttpListenerContext k;
                    try { k = dienst.GetContext(); } catch { return; }
                    try { Beantworten(k, downloadOrdner); } catch { }
                    try { k.Response.Close(); } catch { }
                }
            }) { IsBackground = true }.Start();
            return dienst;
        }

        private static void Beantworten(HttpListenerContext k, string ordner)
        {
            string pfad = Uri.UnescapeDataString(k.Request.Url.AbsolutePath);
            if (k.Request.HttpMethod == "POST" && pfad == "/api/aktivieren")
            {
                new StreamReader(k.Request.InputStream).ReadToEnd();
                Senden(k, "application/json", Encoding.UTF8.GetBytes(
                    "{\"ok\":false,\"meldung\":\"Der Lizenzschlüssel wurde vom Lizenzserver nicht angenommen.\"}"));
            }
            else if (pfad == "/")
            {
                var seite = new StringBuilder("<html><body><h1>Downloads</h1><ul>");
                foreach (string datei in Directory.GetFiles(ordner).Select(Path.GetFileName).OrderBy(n => n))
                    seite.Append("<li><a href=\"download/").Append(Uri.EscapeDataString(datei)).Append("\">")
                         .Append(WebUtility.HtmlEncode(datei)).Append("</a></li>");
                Senden(k, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(seite.Append("</ul></body></html>").ToString()));
            }
            else if (pfad.StartsWith("/download/") && File.Exists(Path.Combine(ordner, Path.GetFileName(pfad))))
            {
                Senden(k, "application/octet-stream", File.ReadAllBytes(Path.Combine(ordner, Path.GetFileName(pfad))));
            }
            else
            {
                k.Response.StatusCode = 404;
            }
        }

        private static void Senden(HttpListenerContext k, string art, byte[] inhalt)
        {
            k.Response.ContentType = art;
            k.Response.ContentLength64 = inhalt.Length;
            k.Response.OutputStream.Write(inhalt, 0, inhalt.Length);
        }
    }
}
