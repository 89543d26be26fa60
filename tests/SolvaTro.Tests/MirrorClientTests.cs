/*
 * Tests how MirrorClient fails over between mirrors, using FixedServer listeners that give the
 * same answer every time. Get fetches one small secure file through GetSmallAsync with a size cap
 * and an optional body check. Each test looks at the bytes returned, the LauncherException code,
 * or which mirror Ordered puts first afterwards.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using SolvaTro.Core;
using StubMirror;
using Xunit;

namespace SolvaTro.Tests
{
    public class MirrorClientTests
    {
        /// <summary>An HTTP server on 127.0.0.1 that answers every GET with one fixed status and body.</summary>
        private sealed class FixedServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public readonly string Url;

            public FixedServer(int status, string body)
            {
                Url = "http://127.0.0.1:" + MirrorServer.FreePort() + "/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                // Serves requests one at a time until Dispose closes the listener. GetContext then
                // throws one of the caught exceptions, which ends the thread quietly. Being a
                // background thread, it cannot keep the test process alive.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var ctx = _listener.GetContext();
                            var bytes = Encoding.UTF8.GetBytes(body);
                            ctx.Response.StatusCode = status;
                            ctx.Response.ContentLength64 = bytes.Length;
                            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            ctx.Response.Close();
                        }
                    }
                    catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException) { }
                }) { IsBackground = true }.Start();
            }

            public void Dispose() { _listener.Close(); }
        }

        /// <summary>
        /// A body rejected by acceptBody is reported with ManifestHash, which lets the tests tell
        /// it apart from a network failure. GetResult blocks until the fetch finishes.
        /// </summary>
        private static byte[] Get(MirrorClient c, long max = 1024, Func<byte[], string> accept = null)
        {
            return c.GetSmallAsync("channels/release.json", secure: true, maxBytes: max, CancellationToken.None,
                acceptBody: accept, badContentCode: ErrorCode.ManifestHash, badContentTextKey: "err_manifest_hash").GetAwaiter().GetResult();
        }

        [Fact]
        public void A5xxMarksTheMirrorDownWhileA4xxOnlyMovesOn()
        {
            using (var down = new FixedServer(503, "busy"))
            using (var missing = new FixedServer(404, "no"))
            using (var good = new FixedServer(200, "{\"ok\":true}"))
            {
                // A 503 is expected to push the failing mirror down, so the good one comes first
                // in Ordered afterwards.
                using (var c = new MirrorClient(new[] { down.Url, good.Url }, locked: true))
                {
                    Assert.Equal("{\"ok\":true}", Encoding.UTF8.GetString(Get(c)));
                    Assert.Equal(good.Url, c.Ordered()[0].BaseUrl);
                }
                // A 404 only moves on to the next mirror for this request, and the missing mirror
                // keeps first place.
                using (var c = new MirrorClient(new[] { missing.Url, good.Url }, locked: true))
                {
                    Assert.Equal("{\"ok\":true}", Encoding.UTF8.GetString(Get(c)));
                    Assert.Equal(missing.Url, c.Ordered()[0].BaseUrl);
                }
            }
        }

        [Fact]
        public void OversizedOrRejectedBodiesFail()
        {
            using (var big = new FixedServer(200, new string('x', 2000)))
            using (var good = new FixedServer(200, "{}"))
            using (var c = new MirrorClient(new[] { big.Url, good.Url }, locked: true))
            {
                // Over the cap: refused, and the next mirror serves.
                Assert.Equal("{}", Encoding.UTF8.GetString(Get(c, max: 100)));

                // Every body fails the caller's check: the caller's error code, not NETWORK.
                var e = Assert.Throws<LauncherException>(() => Get(c, accept: b => "sha256 mismatch"));
                // The check returns a non-null reason for every body. Every mirror is reachable
                // but rejected, so the error is the caller's ManifestHash.
                Assert.Equal(ErrorCode.ManifestHash, e.Code);
            }
            using (var big = new FixedServer(200, new string('x', 2000)))
            using (var c = new MirrorClient(new[] { big.Url }, locked: true))
            {
                // With a single mirror whose body is over the cap, no mirror can serve, and the
                // failure is reported as Network.
                Assert.Equal(ErrorCode.Network, Assert.Throws<LauncherException>(() => Get(c, max: 100)).Code);
            }
        }
    }
}
