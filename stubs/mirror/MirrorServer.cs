// A stand-in for the game's CDN, for local runs and tests (not part of the launcher).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StubMirror
{
    /// <summary>
    /// Serves a mirror folder over HTTP on http://127.0.0.1:port/. Files are read on every request
    /// (no caching), so a test may change the folder while it serves.
    /// </summary>
    public sealed class MirrorServer : IDisposable
    {
        readonly string _root;
        readonly HttpListener _listener = new HttpListener();
        readonly Thread _thread;

        public string BaseUrl { get; }
        /// <summary>Called with "GET /path -> status" for each request, when set.</summary>
        public Action<string> Log;

        public MirrorServer(string root, int port)
        {
            _root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            _thread = new Thread(Loop) { IsBackground = true, Name = "StubMirror" };
            _thread.Start();
        }

        /// <summary>A port on 127.0.0.1 that was free a moment ago.</summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        void Loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return; // stopped
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var status = 500;
            try
            {
                // The query string (e.g. the launcher's "?t=" cache buster) is ignored.
                var rel = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
                var path = Path.GetFullPath(Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar)));
                // Never outside the root.
                if (!path.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
                {
                    status = 404;
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentLength64 = 0;
                }
                else
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        status = 200;
                        ctx.Response.StatusCode = status;
                        ctx.Response.ContentType = "application/octet-stream";
                        ctx.Response.ContentLength64 = fs.Length;
                        fs.CopyTo(ctx.Response.OutputStream);
                    }
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke("error: " + ex.Message);
                try { ctx.Response.StatusCode = status; } catch (InvalidOperationException) { }
            }
            finally
            {
                try { ctx.Response.Close(); } catch (Exception) { }
            }
            Log?.Invoke(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " -> " + status);
        }

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
            _thread.Join(5000);
        }
    }
}
