/*
 * Fetches small files over HTTP(S) from an ordered list of mirror base URLs, and parses the
 * channel, manifest, installed-state and pending-update JSON documents. MirrorClient holds the
 * mirror list and a down-until time for each mirror under one lock. GetSmallAsync walks Ordered()
 * and sends one header-timed GET per mirror through SendAsync. It reads the body under a rolling
 * stall deadline and a byte cap, then clears or sets that mirror's penalty before moving on.
 * ChannelInfo.Parse turns channel bytes into typed data, including allow-listed mirror URLs.
 * Manifest.FromJson, InstalledState.FromJson and PendingApply.FromJson all end in
 * Manifest.Validate, so paths, sizes, encodings and hashes follow one rule set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaTro.Core
{
    /// <summary>
    /// HTTP(S) client over the mirror list, with per-mirror fallback.
    /// </summary>
    public sealed class MirrorClient : IDisposable
    {
        /// <summary>
        /// One lock guards both the _mirrors reference and every Mirror's DownUntilUtc, so Ordered,
        /// MarkDown, MarkGood and ReplaceMirrors see consistent state across concurrent fetches.
        /// </summary>
        readonly object _gate = new object();
        readonly HttpClient _http;
        /// <summary>
        /// Not readonly because ReplaceMirrors swaps in a whole new list rather than editing this
        /// one, so a list already returned by Ordered stays unchanged while it is being iterated.
        /// </summary>
        List<Mirror> _mirrors;
        /// <summary>
        /// Fixed at construction; when true, ReplaceMirrors ignores channel-supplied mirrors and
        /// the constructor's list stays in force.
        /// </summary>
        public bool Locked { get; }
        /// <summary>
        /// Bounds only the wait for response headers in SendAsync; the body is never covered by it.
        /// </summary>
        public static readonly TimeSpan HeaderTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Restarted before every body read, so a slow but steady download never trips it; only a
        /// gap of this length between two chunks does.
        /// </summary>
        public static readonly TimeSpan ReadStallTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// How long MarkDown pushes a mirror to the back of Ordered().
        /// </summary>
        static readonly TimeSpan DownPenalty = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Runs once before the first use of the type, so the ServicePointManager settings are in
        /// place before this client sends any request.
        /// </summary>
        static MirrorClient()
        {
            ConfigureServicePoint();
        }

        public static void ConfigureServicePoint()
        {
            // TLS 1.2 is the floor; TLS 1.3 is added only when the OS reports Windows NT major
            // version 10 at build 20348 or later, so build 19045 keeps TLS 1.2 only.
            SecurityProtocolType protocols = SecurityProtocolType.Tls12;
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT
                    && Environment.OSVersion.Version.Major >= 10
                    && Environment.OSVersion.Version.Build >= 20348)
                    protocols |= SecurityProtocolType.Tls13;
            }
            catch (Exception ex) { Log.Warn("OS version probe failed; TLS 1.2 only", ex); }
            // A process-wide setting: it affects every ServicePointManager-based connection in the
            // process, not only this client's.
            ServicePointManager.SecurityProtocol = protocols;
            // Raises the per-host connection cap to at least 16 but never lowers a higher value
            // already set: 2 becomes 16, while 32 stays 32.
            ServicePointManager.DefaultConnectionLimit =
                Math.Max(ServicePointManager.DefaultConnectionLimit, 16);
            // Stops requests from waiting for a 100 Continue interim response before sending a
            // body.
            ServicePointManager.Expect100Continue = false;
        }

        public MirrorClient(IEnumerable<string> mirrors, bool locked)
        {
            // An empty list is refused, because Ordered would then yield nothing and every
            // GetSmallAsync call would fail with no mirror tried.
            _mirrors = mirrors.Select(m => new Mirror(m)).ToList();
            if (_mirrors.Count == 0) throw new ArgumentException("no mirrors");
            Locked = locked;
            // Redirects are not followed, so a 3xx reply is a non-success status in GetSmallAsync:
            // it is logged and the next mirror is tried, without a penalty because the code is
            // below 500. With decompression off, Content-Length and the byte cap apply to the body
            // as transferred.
            var h = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.None,
                UseCookies = false,
            };
            // A finite client-wide timeout would also cut off long but still progressing body
            // reads, which ReadAllLimitedAsync bounds by stall instead.
            _http = new HttpClient(h) { Timeout = Timeout.InfiniteTimeSpan }; // we manage per-read deadlines
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
        }

        /// <summary>
        /// Returns a fresh copy taken under the lock, so callers can enumerate it while
        /// ReplaceMirrors runs.
        /// </summary>
        public IReadOnlyList<string> MirrorUrls { get { lock (_gate) return _mirrors.Select(m => m.BaseUrl).ToList(); } }

        /// <summary>Channel-provided mirrors replace the current ones; ignored when locked (--cdn).</summary>
        public void ReplaceMirrors(IList<string> urls)
        {
            // An empty channel list leaves the current mirrors in place instead of leaving the
            // client with none.
            if (urls.Count == 0) return;
            if (Locked)
            {
                Log.Info("channel mirrors ignored (--cdn given): " + string.Join(", ", urls));
                return;
            }
            lock (_gate)
            {
                // Compared as joined strings in order, so the same URLs in a different order count
                // as a change. When the lists are equal, the existing Mirror objects and their
                // penalties are kept; a real change replaces them, so penalties recorded on the
                // old objects no longer apply to the list.
                var cur = string.Join(", ", _mirrors.Select(m => m.BaseUrl));
                var next = string.Join(", ", urls);
                if (cur == next) return;
                _mirrors = urls.Select(u => new Mirror(u)).ToList();
                Log.Info("mirror list replaced from channel: " + next + " (was " + cur + ")");
            }
        }

        /// <summary>
        /// Returns a new list with mirrors whose penalty has expired first and penalised ones
        /// after, each group in configured order. For mirrors A, B and C where B is down for
        /// another minute, the result is A, C, B.
        /// </summary>
        public List<Mirror> Ordered()
        {
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                var live = _mirrors.Where(m => m.DownUntilUtc <= now).ToList();
                var dead = _mirrors.Where(m => m.DownUntilUtc > now).ToList();
                live.AddRange(dead); // if everything is down, try anyway
                return live;
            }
        }

        public void MarkDown(Mirror m, string why)
        {
            // The penalty is written under the lock; the log line is produced outside it.
            lock (_gate) m.DownUntilUtc = DateTime.UtcNow + DownPenalty;
            Log.Warn($"mirror {m.BaseUrl} marked down for {(int)DownPenalty.TotalSeconds} s: {why}");
        }
        /// <summary>
        /// Clearing the time to DateTime.MinValue puts the mirror back among the live ones on the
        /// next Ordered call.
        /// </summary>
        public void MarkGood(Mirror m) { lock (_gate) m.DownUntilUtc = DateTime.MinValue; }

        public static string BuildUrl(Mirror m, string relPath, bool cacheBust)
        {
            // Each segment escaped.
            var parts = relPath.Split('/').Select(Uri.EscapeDataString);
            // Each segment is escaped on its own so the slashes survive: "my files/a+b.json"
            // becomes "my%20files/a%2Bb.json". BaseUrl is concatenated directly, so it needs a
            // trailing slash, which NormalizeMirror supplies for channel mirrors.
            var url = m.BaseUrl + string.Join("/", parts);
            if (cacheBust)
            {
                // Whole seconds since the Unix epoch; the value changes every second, so each
                // request carries a URL that caches along the way have not seen.
                var t = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                url += "?t=" + t.ToString(CultureInfo.InvariantCulture);
            }
            return url;
        }

        /// <summary>
        /// One GET attempt on one mirror. Caller owns the response.
        /// Header timeout only; the body is read separately under a stall deadline.
        /// </summary>
        public async Task<HttpResponseMessage> SendAsync(Mirror m, string relPath, bool noCache, CancellationToken ct)
        {
            // noCache controls both the query-string cache buster and the no-cache request
            // headers.
            var url = BuildUrl(m, relPath, noCache);
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (noCache)
            {
                req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                req.Headers.Pragma.ParseAdd("no-cache");
            }
            // The linked source ends the wait either on the caller's token or after HeaderTimeout.
            // It is disposed as soon as the headers arrive, so the body read that follows is not
            // bound by this deadline.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                cts.CancelAfter(HeaderTimeout);
                try
                {
                    Log.Info("GET " + url);
                    // ResponseHeadersRead completes once the headers are in and leaves the body on
                    // the connection for ReadAllLimitedAsync to stream.
                    return await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                                      .ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Only a cancellation the caller did not ask for becomes a timeout; when ct
                    // itself is cancelled, the original OperationCanceledException propagates
                    // unchanged.
                    throw new TimeoutException("no response headers within " +
                        (int)HeaderTimeout.TotalSeconds + " s: " + url);
                }
            }
        }

        /// <summary>
        /// Small-object fetch with mirror fallback. Returns the full body, capped at <paramref name="maxBytes"/>.
        /// </summary>
        public async Task<byte[]> GetSmallAsync(
            string relPath, bool secure, long maxBytes, CancellationToken ct,
            Func<byte[], string> acceptBody = null,
            ErrorCode badContentCode = ErrorCode.Network, string badContentTextKey = "err_network")
        {
            // Collects one "mirror: reason" entry per failed mirror for the final exception
            // message.
            var errors = new List<string>();
            // Counts mirrors whose body acceptBody refused; any such refusal changes the error
            // code of the final exception.
            int rejected = 0;
            // Each mirror gets one attempt, in the order Ordered() returned when the loop started.
            foreach (var m in Ordered())
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // secure is passed as SendAsync's noCache flag, so these requests carry the
                    // cache buster and the no-cache headers.
                    using (var resp = await SendAsync(m, relPath, secure, ct).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode)
                        {
                            var why = "HTTP " + (int)resp.StatusCode + " for " + relPath;
                            errors.Add(m.BaseUrl + ": " + why);
                            Log.Warn($"mirror {m.BaseUrl} -> {why}; trying next mirror");
                            // Only 5xx answers penalise the mirror; 4xx and 3xx replies just move
                            // on to the next mirror.
                            if ((int)resp.StatusCode >= 500) MarkDown(m, why);
                            continue;
                        }
                        var len = resp.Content.Headers.ContentLength;
                        // A declared length over the cap is refused before any body is read, and
                        // it does not mark the mirror down. A missing length is handled by the
                        // running count in ReadAllLimitedAsync, whose InvalidDataException does
                        // mark the mirror down.
                        if (len.HasValue && len.Value > maxBytes)
                        {
                            var why = relPath + " too large (" + len.Value + " > " + maxBytes + ")";
                            errors.Add(m.BaseUrl + ": " + why);
                            Log.Warn($"mirror {m.BaseUrl}: {why}; trying next mirror");
                            continue;
                        }
                        var body = await ReadAllLimitedAsync(resp, maxBytes, ct).ConfigureAwait(false);
                        // acceptBody returns null to accept the bytes or a reason string to reject
                        // them; with no callback, every body within the cap is accepted.
                        var bad = acceptBody == null ? null : acceptBody(body);
                        if (bad != null)
                        {
                            rejected++;
                            errors.Add(m.BaseUrl + ": " + bad);
                            Log.Warn($"mirror {m.BaseUrl}: {relPath} rejected: {bad}; trying next mirror");
                            continue;
                        }
                        // Success clears any earlier penalty on this mirror.
                        MarkGood(m);
                        Log.Info($"OK {relPath} from {m.BaseUrl} ({body.Length} bytes)");
                        return body;
                    }
                }
                catch (Exception ex) when (ct.IsCancellationRequested && !(ex is OutOfMemoryException))
                { throw new OperationCanceledException("cancelled", ex, ct); }
                catch (Exception ex) when (ex is HttpRequestException || ex is TimeoutException ||
                                           ex is IOException || ex is WebException ||
                                           ex is OperationCanceledException || ex is InvalidDataException)
                {
                    // Reached only while the caller has not cancelled, because the earlier filter
                    // claims every exception once ct is cancelled. Here a header timeout, a read
                    // stall, an oversized body or an internal OperationCanceledException marks the
                    // mirror down for DownPenalty. Exception types not listed leave the loop and
                    // propagate.
                    var why = ex.GetType().Name + ": " + Flatten(ex);
                    errors.Add(m.BaseUrl + ": " + why);
                    MarkDown(m, why);
                }
            }
            //! "mirrors answered but gave us no usable bytes" is a manifest /
            //! channel problem, not a network one.
            if (rejected > 0)
                throw new LauncherException(badContentCode, badContentTextKey,
                    "no mirror returned acceptable " + relPath + ": " + string.Join(" | ", errors));
            // Reached only when no body was rejected. If A returns 503 and B's body is rejected,
            // rejected is 1 and the exception above uses badContentCode; if both return 503, this
            // Network error is thrown instead.
            throw new LauncherException(ErrorCode.Network, "err_network",
                "all mirrors failed for " + relPath + ": " + string.Join(" | ", errors));
        }

        /// <summary>
        /// Reads the body in 80 KiB chunks into memory. It fails with InvalidDataException once
        /// more than maxBytes would be held, and with TimeoutException when a single read waits
        /// longer than ReadStallTimeout.
        /// </summary>
        static async Task<byte[]> ReadAllLimitedAsync(HttpResponseMessage resp, long maxBytes, CancellationToken ct)
        {
            using (var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var ms = new MemoryStream())
            using (var stall = CancellationTokenSource.CreateLinkedTokenSource(ct))
            using (stall.Token.Register(() => SafeDispose(resp)))
            {
                var buf = new byte[81920];
                while (true)
                {
                    // Restarting the timer before each read makes the deadline apply per chunk,
                    // not to the whole body.
                    stall.CancelAfter(ReadStallTimeout);
                    int n;
                    try
                    {
                        n = await stream.ReadAsync(buf, 0, buf.Length, stall.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (stall.IsCancellationRequested && !ct.IsCancellationRequested &&
                                               !(ex is OutOfMemoryException))
                    { throw new TimeoutException("read stalled for " + (int)ReadStallTimeout.TotalSeconds + " s", ex); }
                    // Zero bytes read means the stream has ended.
                    if (n <= 0) break;
                    // Checked before writing, so the buffer never holds more than maxBytes. With
                    // maxBytes 100 and 90 bytes held, a 20-byte read gives 110 > 100 and fails,
                    // while a 10-byte read fits exactly.
                    if (ms.Length + n > maxBytes) throw new InvalidDataException("body larger than " + maxBytes + " bytes");
                    ms.Write(buf, 0, n);
                }
                // After a caller cancellation, the disposed stream can end the loop with a short
                // read instead of an exception; this check stops a truncated body from being
                // returned as complete.
                ct.ThrowIfCancellationRequested();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Used from the cancellation callback, so a failing Dispose is logged instead of being
        /// thrown out of that callback.
        /// </summary>
        internal static void SafeDispose(IDisposable d)
        { try { d.Dispose(); } catch (Exception ex) { Log.Warn("dispose during abort failed", ex); } }

        /// <summary>
        /// Joins the message of the exception and of each inner exception, outermost first, as
        /// "outer message -&gt; inner message".
        /// </summary>
        public static string Flatten(Exception e)
        {
            var parts = new List<string>();
            while (e != null) { parts.Add(e.Message); e = e.InnerException; }
            return string.Join(" -> ", parts);
        }

        public void Dispose() { _http.Dispose(); }
    }

    // ------------------------------------------------------------------ channel

    public sealed class GameInfo
    {
        public string Version = "";
        public string Build = "";
        public long? ClientVersion;
        public string Manifest = "";
        public string ManifestSha256 = "";
        public string Exe = "";
        /// <summary>
        /// Null when the channel omits them; ChannelInfo.Parse rejects negative values but not
        /// absence.
        /// </summary>
        public long? TotalSize;
        public long? DownloadSize;
    }

    public sealed class LauncherInfo
    {
        public string Version = "";
        public string Path = "";
        public string Sha256 = "";
        /// <summary>
        /// ParseLauncher requires a value from 1 byte up to 512 MiB.
        /// </summary>
        public long Size;
        /// <summary>
        /// Set to "0.0.0" by ParseLauncher when the channel omits it.
        /// </summary>
        public string MinVersion = "";
    }

    public sealed class ChannelInfo
    {
        /// <summary>
        /// Parse refuses any other schema value outright.
        /// </summary>
        public const int SupportedSchema = 1;
        public long Schema;
        public string Channel = "";
        /// <summary>
        /// Null when absent, unlike most string fields here, which default to "".
        /// </summary>
        public string Published;
        public GameInfo Game = new GameInfo();
        public LauncherInfo Launcher;
        /// <summary>
        /// Holds only normalized, allow-listed URLs, each listed once.
        /// </summary>
        public List<string> Mirrors = new List<string>();
        //! From the channel's optional "links" object. Null when absent or unusable.
        public string SiteLink;
        public string TelegramLink;

        /// <summary>
        /// Reads just the launcher block and turns absence or any parse or validation failure into
        /// null, logging the reason, so launcher data can be obtained without the rest of the
        /// channel being valid.
        /// </summary>
        public static LauncherInfo TryParseLauncherBlock(JsonObject root)
        {
            try
            {
                var l = root.GetObjectOrNull("launcher");
                return l == null ? null : ParseLauncher(l);
            }
            catch (Exception ex) when (ex is JsonException || ex is LauncherException)
            {
                Log.Warn("channel launcher block unreadable: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Validates fields in order, and the first bad one throws LauncherException with
        /// ChannelInvalid through Bad. A JsonException from the typed getters is wrapped the same
        /// way by the outer catch. Only the launcher block, the mirror entries and the links
        /// degrade to null or are dropped instead of failing the whole channel.
        /// </summary>
        public static ChannelInfo Parse(byte[] bytes)
        {
            JsonObject root;
            try { root = Json.ParseObject(bytes); }
            catch (JsonException ex) { throw Bad("channel is not valid JSON: " + ex.Message, ex); }
            try
            {
                var c = new ChannelInfo();
                c.Schema = root.GetLong("schema");
                if (c.Schema != SupportedSchema)
                    throw Bad("unsupported channel schema " + c.Schema.ToString(CultureInfo.InvariantCulture));
                c.Channel = root.GetString("channel");
                c.Published = root.GetStringOrNull("published");
                var g = root.GetObject("game");
                // game.version must be non-blank; build may be empty.
                c.Game.Version = NonEmpty(g.GetString("version"), "game.version");
                c.Game.Build = g.GetString("build");
                c.Game.ClientVersion = g.GetLongOrNull("clientVersion");
                // Both manifest and exe go through PathSafety.CheckRelativePath, which returns
                // null when the path is acceptable and a reason otherwise.
                c.Game.Manifest = g.GetString("manifest");
                { var why = PathSafety.CheckRelativePath(c.Game.Manifest); if (why != null) throw Bad("game.manifest '" + c.Game.Manifest + "': " + why); }
                // Sha checks for 64 hex characters and stores the value lowercased.
                c.Game.ManifestSha256 = Sha(g.GetString("manifestSha256"), "game.manifestSha256");
                c.Game.Exe = g.GetString("exe");
                { var why = PathSafety.CheckRelativePath(c.Game.Exe); if (why != null) throw Bad("game.exe '" + c.Game.Exe + "': " + why); }
                c.Game.TotalSize = NonNegative(g.GetLongOrNull("totalSize"), "game.totalSize");
                c.Game.DownloadSize = NonNegative(g.GetLongOrNull("downloadSize"), "game.downloadSize");
                // A bad launcher block is logged and left null rather than failing the channel, so
                // the game data still loads.
                var l = root.GetObjectOrNull("launcher");
                if (l == null) Log.Warn("channel has no launcher block; self-update disabled for this session");
                else try { c.Launcher = ParseLauncher(l); }
                     catch (Exception lex) when (lex is JsonException || lex is LauncherException)
                     {
                         Log.Error("channel launcher block invalid, self-update disabled for this session: " + lex.Message);
                         c.Launcher = null;
                     }
                var ms = root.GetArrayOrNull("mirrors");
                if (ms != null)
                    foreach (var o in ms)
                    {
                        //! the allow-list is the security boundary; a bare
                        //! scheme check (NormalizeMirror alone) is bypassable.
                        var url = o as string;
                        // Non-string entries skip normalization and are logged as dropped.
                        // Duplicates are removed after normalization, so a URL listed with and
                        // without a trailing slash appears only once.
                        var nu = url != null ? NormalizeMirror(url) : null;
                        if (nu == null || !IsAllowedChannelMirror(nu))
                            Log.Warn("channel mirror dropped (a channel may only name "
                                + "https://" + MirrorDomain + " or *." + MirrorDomain + "): " + (o ?? "null"));
                        else if (!c.Mirrors.Contains(nu)) c.Mirrors.Add(nu);
                    }
                //! absent is fine, but a malformed link is logged like
                //! every other channel problem instead of vanishing
                var links = root.GetObjectOrNull("links");
                // Each link is validated on its own, so a bad site link does not drop the other
                // one.
                if (links != null) { c.SiteLink = WebLink(links, "site"); c.TelegramLink = WebLink(links, "telegram"); }
                return c;
            }
            catch (JsonException ex) { throw Bad(ex.Message, ex); }
        }

        //! null when absent; only http(s) passes
        internal static string WebLink(JsonObject o, string key)
        {
            // A null entry counts as absent and returns null without a warning; a non-string value
            // or a non-http(s) string is logged and also yields null.
            var v = o[key];
            if (v == null) return null;
            var s = v as string;
            if (s != null && IsWebUrl(s)) return s;
            Log.Warn("link '" + key + "' ignored (not an http(s) URL)");
            return null;
        }

        /// <summary>
        /// Accepts only absolute http or https URLs; relative paths, other schemes and null give
        /// false.
        /// </summary>
        public static bool IsWebUrl(string s)
        {
            Uri u;
            return s != null && Uri.TryCreate(s, UriKind.Absolute, out u) &&
                   (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);
        }

        /// <summary>
        /// Every launcher field is checked: version and minVersion must parse with
        /// AppInfo.ParseVersion, path must pass PathSafety, and sha256 must be 64 hex chars. size
        /// must be within 1 byte to 512 MiB, so 0 or 600 MiB is refused.
        /// </summary>
        static LauncherInfo ParseLauncher(JsonObject l)
        {
            var li = new LauncherInfo();
            li.Version = l.GetString("version");
            if (AppInfo.ParseVersion(li.Version) == null) throw Bad("launcher.version '" + li.Version + "' is not a version");
            li.Path = l.GetString("path");
            { var why = PathSafety.CheckRelativePath(li.Path); if (why != null) throw Bad("launcher.path '" + li.Path + "': " + why); }
            li.Sha256 = Sha(l.GetString("sha256"), "launcher.sha256");
            li.Size = l.GetLong("size");
            if (li.Size <= 0 || li.Size > 512L * 1024 * 1024) throw Bad("launcher.size out of range");
            li.MinVersion = l.GetStringOrNull("minVersion") ?? "0.0.0";
            if (AppInfo.ParseVersion(li.MinVersion) == null) throw Bad("launcher.minVersion '" + li.MinVersion + "' is not a version");
            return li;
        }

        //! The only hosts a channel may route transfers through: this domain
        //! and its subdomains, nothing else.
        public const string MirrorDomain = "pelleno.online";
        public static bool IsAllowedChannelMirror(string url)
        {
            //! matched on the parsed URI, not the raw string: explicit ports,
            //! userinfo and non-https schemes are refused.
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort ||
                !string.IsNullOrEmpty(u.UserInfo)) return false;
            // Compared lowercased, so letter case in the URL's host does not affect the match.
            var h = u.Host.ToLowerInvariant();
            // The dot prefix stops lookalikes such as "evilpelleno.online" from matching
            // the suffix.
            return h == MirrorDomain
                || h.EndsWith("." + MirrorDomain, StringComparison.Ordinal);
        }

        //! null if unusable. Trailing slash added so we can append paths.
        public static string NormalizeMirror(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            Uri u;
            if (!Uri.TryCreate(s.Trim(), UriKind.Absolute, out u)) return null;
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return null;
            if (!string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment)) return null;
            var b = u.GetLeftPart(UriPartial.Path);
            if (!b.EndsWith("/", StringComparison.Ordinal)) b += "/";
            return b;
        }

        /// <summary>
        /// Throws ChannelInvalid unless s is 64 hex chars, then returns it lowercased.
        /// </summary>
        internal static string Sha(string s, string field)
        {
            if (!FileUtil.IsSha256Hex(s)) throw Bad(field + " is not a 64-char hex sha256");
            return s.ToLowerInvariant();
        }
        static string NonEmpty(string s, string field)
        { if (string.IsNullOrWhiteSpace(s)) throw Bad(field + " is empty"); return s; }
        static long? NonNegative(long? v, string field)
        { if (v.HasValue && v.Value < 0) throw Bad(field + " is negative"); return v; }
        /// <summary>
        /// Every channel failure shares ErrorCode.ChannelInvalid and the "err_channel_invalid" text
        /// key, with "channel: " before the detail.
        /// </summary>
        static LauncherException Bad(string detail, Exception inner = null)
        { return new LauncherException(ErrorCode.ChannelInvalid, "err_channel_invalid", "channel: " + detail, inner); }
    }

    // ------------------------------------------------------------------ manifest

    public sealed class ManifestFile
    {
        public string Path = "";
        public long Size;          // decompressed size
        public string Sha256 = ""; // decompressed content hash
        /// <summary>
        /// "gz" unless the manifest says otherwise; Validate allows only "gz" and "raw".
        /// </summary>
        public string Enc = "gz";
        /// <summary>
        /// Size as transferred. It is optional, and for raw it must equal Size when present.
        /// </summary>
        public long? ZSize;
        /// <summary>
        /// Bytes to transfer: raw uses Size, and gz uses ZSize with Size as the fallback. A gz file
        /// with Size 1000 and ZSize 300 gives 300; without ZSize it gives 1000.
        /// </summary>
        public long WireSize { get { return Enc == "raw" ? Size : (ZSize ?? Size); } }

        public JsonObject ToJson()
        {
            var o = new JsonObject();
            o["path"] = Path; o["size"] = Size; o["sha256"] = Sha256; o["enc"] = Enc;
            // zsize is written only when known, so reading the object back leaves ZSize null.
            if (ZSize.HasValue) o["zsize"] = ZSize.Value;
            return o;
        }
    }

    public sealed class Manifest
    {
        public const int SupportedSchema = 1;
        /// <summary>
        /// Upper bound on the length of files[], checked before any entry is parsed.
        /// </summary>
        public const int MaxFiles = 200000;
        public long Schema = SupportedSchema;
        public string Version = "";
        public string Build = "";
        public string Exe = "";
        public List<ManifestFile> Files = new List<ManifestFile>();

        /// <summary>
        /// JSON syntax errors become ManifestInvalid here; everything else is left to FromJson.
        /// </summary>
        public static Manifest Parse(byte[] bytes)
        {
            JsonObject root;
            try { root = Json.ParseObject(bytes); }
            catch (JsonException ex) { throw Bad("manifest is not valid JSON: " + ex.Message, ex); }
            return FromJson(root);
        }

        /// <summary>
        /// Reads the header fields, requires 1 to MaxFiles entries, parses each one as an object,
        /// then runs Validate over the whole set. A JsonException from a missing or mistyped field
        /// is rewrapped as ManifestInvalid.
        /// </summary>
        public static Manifest FromJson(JsonObject root)
        {
            try
            {
                var m = new Manifest();
                m.Schema = root.GetLong("schema");
                if (m.Schema != SupportedSchema) throw Bad("unsupported manifest schema " + m.Schema.ToString(CultureInfo.InvariantCulture));
                m.Version = root.GetString("version");
                m.Build = root.GetString("build");
                m.Exe = root.GetString("exe");
                var files = root.GetArray("files");
                if (files.Count == 0) throw Bad("manifest has no files");
                if (files.Count > MaxFiles) throw Bad("manifest has too many files (" + files.Count + ")");
                foreach (var fo in files)
                {
                    var f = fo as JsonObject;
                    if (f == null) throw Bad("files[] entry is not an object");
                    m.Files.Add(ParseFile(f));
                }
                m.Validate();
                return m;
            }
            catch (JsonException ex) { throw Bad(ex.Message, ex); }
        }

        /// <summary>
        /// The hash is checked and lowercased at parse time and enc defaults to "gz"; size, enc and
        /// zsize are range-checked later by Validate.
        /// </summary>
        static ManifestFile ParseFile(JsonObject fo)
        {
            var f = new ManifestFile();
            f.Path = fo.GetString("path");
            f.Size = fo.GetLong("size");
            var sha = fo.GetString("sha256");
            if (!FileUtil.IsSha256Hex(sha)) throw Bad("bad sha256 for '" + f.Path + "' (must be 64 hex chars)");
            f.Sha256 = sha.ToLowerInvariant();
            f.Enc = fo.GetStringOrNull("enc") ?? "gz";
            f.ZSize = fo.GetLongOrNull("zsize");
            return f;
        }

        /// <summary>Reject paths that could write outside the game dir, or conflict case-insensitively.</summary>
        public void Validate()
        {
            { var why = PathSafety.CheckRelativePath(Exe); if (why != null) throw Unsafe("exe '" + Exe + "': " + why); }
            // Case-insensitive, so "Data/A.bin" and "data/a.bin" count as duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Collects every ancestor directory of every file path, for the file-versus-directory
            // check after the loop.
            var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool exeFound = false;
            foreach (var f in Files)
            {
                { var why = PathSafety.CheckRelativePath(f.Path); if (why != null) throw Unsafe("file '" + f.Path + "': " + why); }
                if (!seen.Add(f.Path)) throw Bad("duplicate path '" + f.Path + "' (paths are case-insensitive on Windows)");
                if (f.Size < 0) throw Bad("negative size for '" + f.Path + "'");
                if (f.Enc != "gz" && f.Enc != "raw") throw Bad("unknown enc '" + f.Enc + "' for '" + f.Path + "'");
                if (f.ZSize.HasValue && f.ZSize.Value < 0) throw Bad("negative zsize for '" + f.Path + "'");
                // A gz object cannot have zero compressed bytes, though a zero decompressed size
                // is allowed.
                if (f.Enc == "gz" && f.ZSize.HasValue && f.ZSize.Value == 0) throw Bad("zero zsize for gz '" + f.Path + "'");
                // A raw object is stored as is, so a given zsize must match size.
                if (f.Enc == "raw" && f.ZSize.HasValue && f.ZSize.Value != f.Size) throw Bad("raw object zsize != size for '" + f.Path + "'");
                if (!FileUtil.IsSha256Hex(f.Sha256)) throw Bad("bad sha256 for '" + f.Path + "'");
                if (string.Equals(f.Path, Exe, StringComparison.OrdinalIgnoreCase)) exeFound = true;
                var d = f.Path;
                int i;
                // Walks the prefixes: "a/b/c.txt" adds "a/b", then "a". The > 0 condition stops
                // before index 0.
                while ((i = d.LastIndexOf('/')) > 0) { d = d.Substring(0, i); dirs.Add(d); }
            }
            // Runs only after all ancestors are known, so a file "a" is rejected alongside
            // "a/b.txt" whichever comes first in the list.
            foreach (var f in Files)
                if (dirs.Contains(f.Path)) throw Bad("path '" + f.Path + "' is both a file and a directory");
            // The exe must match a listed path, compared case-insensitively.
            if (!exeFound) throw Bad("exe '" + Exe + "' is not in the file list");
        }

        /// <summary>
        /// Sum of decompressed sizes, not of bytes to download, which WireSize gives per file.
        /// </summary>
        public long TotalSize { get { long s = 0; foreach (var f in Files) s += f.Size; return s; } }

        public JsonObject ToJson()
        {
            var o = new JsonObject();
            o["schema"] = Schema; o["version"] = Version; o["build"] = Build; o["exe"] = Exe;
            var arr = new List<object>();
            foreach (var f in Files) arr.Add(f.ToJson());
            o["files"] = arr;
            return o;
        }

        /// <summary>
        /// Version "1.2" with build "45" gives "1.2 (45)"; an empty build gives "1.2".
        /// </summary>
        public string DisplayVersion { get { return string.IsNullOrEmpty(Build) ? Version : Version + " (" + Build + ")"; } }

        static LauncherException Bad(string detail, Exception inner = null)
        { return new LauncherException(ErrorCode.ManifestInvalid, "err_manifest_invalid", "manifest: " + detail, inner); }
        /// <summary>
        /// Path failures get ErrorCode.UnsafePath, kept apart from ManifestInvalid.
        /// </summary>
        static LauncherException Unsafe(string detail)
        { return new LauncherException(ErrorCode.UnsafePath, "err_unsafe_path", "manifest rejected: " + detail); }
    }

    public sealed class InstalledFile
    {
        public ManifestFile File = new ManifestFile();
        public long MtimeTicks;    // modification time in ticks
    }

    // ------------------------------------------------------------------ state

    /// <summary>
    /// Installed-tree state, saved as installed.json.
    /// </summary>
    public sealed class InstalledState
    {
        public const int SchemaVersion = 1;
        public string Channel = "";
        public string ManifestSha256 = "";
        public string Version = "";
        public string Build = "";
        public string Exe = "";
        public string InstalledAt = "";
        public string GameDir = "";
        public List<InstalledFile> Files = new List<InstalledFile>();

        /// <summary>
        /// The returned manifest holds the same ManifestFile objects as this state, and its Schema
        /// keeps the default SupportedSchema.
        /// </summary>
        public Manifest ToManifest()
        {
            var m = new Manifest { Version = Version, Build = Build, Exe = Exe };
            foreach (var f in Files) m.Files.Add(f.File);
            return m;
        }
        public string DisplayVersion { get { return string.IsNullOrEmpty(Build) ? Version : Version + " (" + Build + ")"; } }

        public JsonObject ToJson()
        {
            var o = new JsonObject();
            o["schema"] = (long)SchemaVersion;
            o["channel"] = Channel; o["manifestSha256"] = ManifestSha256;
            o["version"] = Version; o["build"] = Build; o["exe"] = Exe;
            o["installedAt"] = InstalledAt; o["gameDir"] = GameDir;
            var arr = new List<object>();
            foreach (var f in Files)
            {
                // Each file's manifest fields and its mtime are written on one object, the shape
                // FromJson reads back.
                var fo = f.File.ToJson();
                fo["mtime"] = f.MtimeTicks;
                arr.Add(fo);
            }
            o["files"] = arr;
            return o;
        }

        /// <summary>
        /// A schema mismatch throws JsonException. installedAt and gameDir may be missing, but
        /// mtime may not. Hashes are only lowercased here; the hex check happens in Validate.
        /// </summary>
        public static InstalledState FromJson(JsonObject o)
        {
            var schema = o.GetLong("schema");
            if (schema != SchemaVersion) throw new JsonException("unsupported installed.json schema " + schema);
            var s = new InstalledState
            {
                Channel = o.GetString("channel"),
                ManifestSha256 = o.GetString("manifestSha256"),
                Version = o.GetString("version"),
                Build = o.GetString("build"),
                Exe = o.GetString("exe"),
                InstalledAt = o.GetStringOrNull("installedAt") ?? "",
                GameDir = o.GetStringOrNull("gameDir") ?? "",
            };
            foreach (var fo in o.GetArray("files"))
            {
                var f = fo as JsonObject;
                if (f == null) throw new JsonException("files[] entry is not an object");
                var mf = new ManifestFile
                {
                    Path = f.GetString("path"), Size = f.GetLong("size"),
                    Sha256 = f.GetString("sha256").ToLowerInvariant(), Enc = f.GetStringOrNull("enc") ?? "gz",
                    ZSize = f.GetLongOrNull("zsize"),
                };
                s.Files.Add(new InstalledFile { File = mf, MtimeTicks = f.GetLong("mtime") });
            }
            // A saved state passes the same path, duplicate, size, enc and hash rules as a
            // downloaded manifest, and throws LauncherException when it does not.
            s.ToManifest().Validate();
            return s;
        }
    }

    /// <summary>A pending update to apply, with its manifest.</summary>
    public sealed class PendingApply
    {
        public string Channel = "";
        public string ManifestSha256 = "";
        public Manifest Manifest;

        public JsonObject ToJson()
        {
            // The schema number is shared with InstalledState.SchemaVersion; a null Manifest is
            // written as JSON null.
            return new JsonObject
            {
                ["schema"] = (long)InstalledState.SchemaVersion,
                ["channel"] = Channel,
                ["manifestSha256"] = ManifestSha256,
                ["manifest"] = Manifest == null ? null : Manifest.ToJson(),
            };
        }

        //! assert that the manifest payload validates, same as InstalledState.FromJson.
        public static PendingApply FromJson(JsonObject o)
        {
            // Channel and hash default to "" when missing. An absent manifest leaves Manifest
            // null, while a present one goes through Manifest.FromJson and therefore Validate.
            var p = new PendingApply
            {
                Channel = o.GetStringOrNull("channel") ?? "",
                ManifestSha256 = o.GetStringOrNull("manifestSha256") ?? "",
            };
            var mo = o.GetObjectOrNull("manifest");
            if (mo != null) p.Manifest = Manifest.FromJson(mo);
            return p;
        }
    }
}
