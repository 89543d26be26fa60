using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaTro.Core
{
    /// <summary>
    /// Downloads pack objects into staging/objects, one after another, with mirror fallback.
    /// An object only ever appears under its sha name after its size and hash have been checked.
    /// </summary>
    public sealed class Downloader
    {
        private readonly MirrorClient _client;
        private readonly LauncherPaths _paths;

        /// <summary>Throttled progress in wire bytes (Phase Downloading), plus a final report.</summary>
        public event Action<TransferProgress> Progress;

        public Downloader(MirrorClient client, LauncherPaths paths)
        {
            _client = client;
            _paths = paths;
        }

        public async Task DownloadAllAsync(List<ObjectFetch> objects, CancellationToken ct)
        {
            Directory.CreateDirectory(_paths.StagingObjectsDir);
            long total = objects.Sum(o => o.WireSize);
            long done = 0;
            int items = 0;
            var meter = new SpeedMeter();
            var last = DateTime.MinValue;
            Log.Info("downloading " + objects.Count + " object(s), " + total + " bytes on the wire");

            void Report(bool force)
            {
                // At most one report per 200 ms; the final one always goes out.
                if (!force && (DateTime.UtcNow - last).TotalMilliseconds < 200) return;
                last = DateTime.UtcNow;
                var bps = meter.Sample(done);
                Progress?.Invoke(new TransferProgress { Phase = ProgressPhase.Downloading,
                    Done = done, Total = total, BytesPerSecond = bps,
                    Eta = SpeedMeter.Eta(total - done, bps), ItemsDone = items, ItemsTotal = objects.Count });
            }

            foreach (var o in objects)
            {
                ct.ThrowIfCancellationRequested();
                await FetchAsync(_client, "objects/" + o.Sha, o.Enc, o.Size, o.Sha, _paths.StagedObject(o.Sha), ct,
                    n => { done += n; Report(false); },
                    ErrorCode.DownloadFailed, "err_download_failed").ConfigureAwait(false);
                items++;
            }
            Report(true);
        }

        /// <summary>
        /// One file through the mirrors in MirrorClient.Ordered() order, streamed into
        /// <paramref name="dest"/> + ".part" (gunzipped for enc "gz") and moved to dest only when
        /// the decoded bytes have the expected size and sha256. Shared with SelfUpdater.
        /// </summary>
        /// <param name="onWireBytes">bytes read from the network; a failed attempt takes its count back</param>
        /// <param name="failCode">code of the error thrown when every mirror failed</param>
        internal static async Task FetchAsync(MirrorClient client, string relPath, string enc, long size,
            string sha, string dest, CancellationToken ct, Action<long> onWireBytes,
            ErrorCode failCode, string failKey)
        {
            string part = dest + ".part";
            var errors = new List<string>();
            foreach (var m in client.Ordered())
            {
                ct.ThrowIfCancellationRequested();
                long wire = 0;
                string why;
                bool markDown;
                try
                {
                    // Objects are named by their hash, so a cached copy is as good as a fresh one.
                    using (var resp = await client.SendAsync(m, relPath, false, ct).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode)
                        {
                            why = "HTTP " + (int)resp.StatusCode + " for " + relPath;
                            // Like GetSmallAsync: a 4xx says the file is missing there, not that
                            // the mirror is unhealthy.
                            markDown = (int)resp.StatusCode >= 500;
                        }
                        else
                        {
                            var body = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                            // The gzip decoder pulls from the network synchronously, so the copy
                            // runs on a pool thread.
                            var got = await Task.Run(() => CopyBody(resp, body, enc, size, part, ct,
                                n => { wire += n; onWireBytes(n); }), ct).ConfigureAwait(false);
                            if (got.Written == size && got.Sha == sha)
                            {
                                FileUtil.MoveReplaceRetry(part, dest);
                                client.MarkGood(m);
                                Log.Info("OK " + relPath + " from " + m.BaseUrl + " (" + wire + " bytes on the wire, "
                                         + size + " decoded)");
                                return;
                            }
                            // A mirror serving the wrong bytes under a hash name is not to be
                            // trusted for a while either.
                            why = relPath + " is wrong: " + got.Written + " bytes, sha256 " + got.Sha
                                  + " (expected " + size + " bytes, " + sha + ")";
                            markDown = true;
                        }
                    }
                }
                catch (Exception ex) when (ct.IsCancellationRequested && !(ex is OutOfMemoryException))
                {
                    SafeDelete(part);
                    onWireBytes(-wire);
                    throw new OperationCanceledException("cancelled", ex, ct);
                }
                catch (IOException ex) when (FileUtil.IsDiskFull(ex))
                {
                    SafeDelete(part);
                    onWireBytes(-wire);
                    throw FileUtil.DiskFull("downloading " + relPath, ex);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TimeoutException ||
                                           ex is IOException || ex is WebException ||
                                           ex is OperationCanceledException || ex is InvalidDataException)
                {
                    why = ex.GetType().Name + ": " + MirrorClient.Flatten(ex);
                    markDown = true;
                }
                SafeDelete(part);
                onWireBytes(-wire);
                errors.Add(m.BaseUrl + ": " + why);
                Log.Warn("mirror " + m.BaseUrl + ": " + why + "; trying next mirror");
                if (markDown) client.MarkDown(m, why);
            }
            throw new LauncherException(failCode, failKey,
                "all mirrors failed for " + relPath + ": " + string.Join(" | ", errors));
        }

        /// <summary>
        /// Stream the body into the .part file and hash the decoded bytes. A body that decodes to
        /// more than size bytes is cut off as wrong. Returns the decoded length and its sha256.
        /// </summary>
        private static (long Written, string Sha) CopyBody(HttpResponseMessage resp, Stream body, string enc,
            long size, string part, CancellationToken ct, Action<long> onWire)
        {
            using (var stall = CancellationTokenSource.CreateLinkedTokenSource(ct))
            // Disposing the response is what unblocks a read the stream itself would not cancel.
            using (stall.Token.Register(() => MirrorClient.SafeDispose(resp)))
            using (var wire = new WireStream(body, stall, ct, onWire))
            using (var input = enc == "gz" ? (Stream)new GZipStream(wire, CompressionMode.Decompress) : wire)
            using (var sha = SHA256.Create())
            using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                var buf = new byte[81920];
                long written = 0;
                int n;
                while ((n = input.Read(buf, 0, buf.Length)) > 0)
                {
                    if (written + n > size)
                        throw new InvalidDataException("body decodes to more than " + size + " bytes");
                    sha.TransformBlock(buf, 0, n, null, 0);
                    output.Write(buf, 0, n);
                    written += n;
                }
                // A read aborted by cancellation can look like the end of the body.
                ct.ThrowIfCancellationRequested();
                if (wire.Failure != null) ExceptionDispatchInfo.Capture(wire.Failure).Throw();
                sha.TransformFinalBlock(buf, 0, 0);
                // On disk before the rename, so a crash cannot leave a renamed but incomplete object.
                output.Flush(true);
                return (written, FileUtil.Hex(sha.Hash));
            }
        }

        private static void SafeDelete(string p)
        {
            try { FileUtil.DeleteFileRetry(p); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { Log.Warn("could not delete " + p, ex); }
        }

        /// <summary>
        /// The response body as a blocking read-only stream with the read-stall deadline of
        /// MirrorClient: each read must deliver within ReadStallTimeout.
        /// </summary>
        private sealed class WireStream : Stream
        {
            private readonly Stream _inner;
            private readonly CancellationTokenSource _stall;
            private readonly CancellationToken _ct;
            private readonly Action<long> _onWire;

            /// <summary>The read error, kept because Mono's GZipStream reports it as an ended body.</summary>
            public Exception Failure { get; private set; }

            public WireStream(Stream inner, CancellationTokenSource stall, CancellationToken ct, Action<long> onWire)
            {
                _inner = inner;
                _stall = stall;
                _ct = ct;
                _onWire = onWire;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Re-armed before every read: the deadline bounds the gap between chunks, not the
                // whole transfer.
                _stall.CancelAfter(MirrorClient.ReadStallTimeout);
                int n;
                try
                {
                    n = _inner.ReadAsync(buffer, offset, count, _stall.Token).GetAwaiter().GetResult();
                    // The aborted read may also come back as an ended body rather than an exception.
                    if (n == 0 && _stall.IsCancellationRequested && !_ct.IsCancellationRequested) throw Stalled(null);
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    if (_stall.IsCancellationRequested && !_ct.IsCancellationRequested && !(ex is TimeoutException))
                        throw Failure = Stalled(ex);
                    Failure = ex;
                    throw;
                }
                if (n > 0) _onWire(n);
                return n;
            }

            private static TimeoutException Stalled(Exception inner)
            {
                return new TimeoutException("read stalled for " + (int)MirrorClient.ReadStallTimeout.TotalSeconds + " s", inner);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) _inner.Dispose();
                base.Dispose(disposing);
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position
            {
                get => throw new NotSupportedException();
                set => throw new NotSupportedException();
            }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}
