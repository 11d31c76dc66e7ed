/*
 * Serves files over plain HTTP on the loopback interface. The constructor fixes the viewer root
 * and a temp folder for model files, starts a listener on an OS-chosen port and a background
 * thread running Loop, which accepts one connection at a time and hands it to Handle. Handle reads
 * one request line, discards the headers, maps "/step/..." to the temp folder and other paths to
 * the viewer root, and writes back the file or a 404. PublishStep drops bytes into that temp
 * folder and returns the URL that makes the viewer page load them; Dispose stops the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tortebex.Catalog.App
{
    /// Tiny localhost static server so the WebView2 viewer can fetch() the
    /// vendored STEP runtime (it cannot from a file:// origin).
    public class LocalViewerServer : IDisposable
    {
        /// <summary>
        /// Bound to port 0 in the constructor, so the OS assigns a free port, which is read back
        /// into Port.
        /// </summary>
        private readonly TcpListener _listener;
        private readonly Thread _thread;
        private readonly string _viewerRoot;
        private readonly string _stepDir;
        public int Port { get; private set; }

        /// <summary>
        /// Keys are lower-case extensions, matching the ToLowerInvariant lookup in Handle; other
        /// extensions are sent as application/octet-stream.
        /// </summary>
        private static readonly Dictionary<string, string> Mime = new Dictionary<string, string> {
            {".html","text/html; charset=utf-8"},{".js","application/javascript; charset=utf-8"},
            {".css","text/css; charset=utf-8"},{".png","image/png"},{".jpg","image/jpeg"},
            {".wasm","application/wasm"},{".ico","image/x-icon"},{".json","application/json; charset=utf-8"},
            {".step","application/octet-stream"},{".stp","application/octet-stream"}};

        /// <summary>
        /// Volatile so the Loop thread sees the false written by Dispose.
        /// </summary>
        private volatile bool _running = true;

        public LocalViewerServer(string viewerRoot)
        {
            _viewerRoot = Path.GetFullPath(viewerRoot);
            // Published models share this one temp folder; a second publish under the same name
            // overwrites the first.
            _stepDir = Path.Combine(Path.GetTempPath(), "cylarel_preview");
            Directory.CreateDirectory(_stepDir);
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // A background thread does not keep the process running on its own.
            _thread = new Thread(Loop) { IsBackground = true, Name = "LocalViewerServer" };
            _thread.Start();
        }

        private void Loop()
        {
            while (_running)
            {
                TcpClient c = null;
                // Stop in Dispose makes the pending accept throw; _running is already false by
                // then, so the loop ends. Other accept failures wait 500 ms and retry.
                try { c = _listener.AcceptTcpClient(); }
                catch { if (!_running) break; Thread.Sleep(500); continue; }
                // A failed request is dropped without ending the loop, and the client is closed
                // either way.
                try { Handle(c); } catch { }
                try { c.Close(); } catch { }
            }
        }

        private void Handle(TcpClient client)
        {
            var stream = client.GetStream();
            stream.ReadTimeout = 3000; stream.WriteTimeout = 15000;
            var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, true);
            string requestLine = reader.ReadLine();
            if (string.IsNullOrEmpty(requestLine)) return;
            // Headers are read and discarded up to the blank line, capped at about 100 lines.
            string line = reader.ReadLine(); int guard = 0;
            while (line != null && line != "") { line = reader.ReadLine(); if (++guard > 100) break; }
            // For "GET /a.js?x=1 HTTP/1.1" the second token is "/a.js?x=1"; the query is cut next,
            // leaving "/a.js".
            var parts = requestLine.Split(' ');
            string path = parts.Length >= 2 ? parts[1] : "/";
            int q = path.IndexOf('?'); if (q >= 0) path = path.Substring(0, q);
            // PublishStep escapes file names in its URL, so the path is unescaped before lookup.
            path = Uri.UnescapeDataString(path);
            if (path == "/") path = "/STEPViewer/index.html";

            string baseDir;
            string rel;
            // The prefix test ignores case, so "/STEP/m.step" also resolves to m.step in the temp
            // folder.
            if (path.StartsWith("/step/", StringComparison.OrdinalIgnoreCase)) {
                baseDir = _stepDir;
                rel = path.Substring("/step/".Length).Replace('/', Path.DirectorySeparatorChar);
            } else {
                baseDir = _viewerRoot;
                rel = path.Substring(1).Replace('/', Path.DirectorySeparatorChar);
            }
            string fsPath = Path.GetFullPath(Path.Combine(baseDir, rel));
            byte[] body; string status = "200 OK"; string ctype = "application/octet-stream";
            // Only a resolved path that begins with the base folder and names an existing file is
            // served; anything else gets the 404 body.
            if (fsPath.StartsWith(Path.GetFullPath(baseDir), StringComparison.OrdinalIgnoreCase) && File.Exists(fsPath)) {
                body = File.ReadAllBytes(fsPath);
                string ext = Path.GetExtension(fsPath).ToLowerInvariant();
                if (Mime.ContainsKey(ext)) ctype = Mime[ext];
            } else { status = "404 Not Found"; body = Encoding.UTF8.GetBytes("404 Not Found"); ctype = "text/plain; charset=utf-8"; }

            // Connection: close with the exact Content-Length means one request per connection,
            // and the body ends with this response.
            var header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + ctype +
                "\r\nCache-Control: no-cache\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(header, 0, header.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// Publish STEP bytes for the viewer under /step/<file>; returns the preview URL.
        public string PublishStep(string fileName, byte[] content)
        {
            // Backslashes become slashes first so GetFileName strips folders in either style:
            // "parts\sub\m.step" gives "m.step".
            string safe = Path.GetFileName(fileName.Replace('\\', '/'));
            File.WriteAllBytes(Path.Combine(_stepDir, safe), content);
            // With port 50123 and name "m 1.step" the query holds "file=/step/m%201.step"; Handle
            // unescapes it back to the file name.
            return string.Format("http://127.0.0.1:{0}/STEPViewer/index.html?file=/step/{1}&embed=1&bg=grey&menu=min",
                Port, Uri.EscapeDataString(safe));
        }

        public void Dispose()
        {
            // _running is cleared before Stop so the accept failure that Stop causes ends Loop
            // instead of being retried.
            _running = false;
            try { _listener.Stop(); } catch { }
        }
    }
}
