using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaTro.Core
{
    /// <summary>
    /// The launcher's news: news.json on the mirrors is a signed envelope (like the channel); the
    /// last verified payload is kept in state/news.json for offline starts.
    /// </summary>
    public static class NewsFeed
    {
        /// <summary>The signed envelope is refused above this size.</summary>
        public const long MaxNewsBytes = 256 * 1024;

        public static string CachePath(LauncherPaths paths)
        {
            return Path.Combine(paths.StateDir, "news.json");
        }

        /// <summary>The cached feed, newest first; empty when there is no readable cache.</summary>
        public static List<NewsItem> LoadCached(LauncherPaths paths)
        {
            string p = CachePath(paths);
            if (!File.Exists(p)) return new List<NewsItem>();
            try
            {
                return Parse(File.ReadAllBytes(p));
            }
            catch (Exception e) when (e is JsonException || e is IOException || e is UnauthorizedAccessException)
            {
                Log.Warn("news cache unreadable: " + e.Message, e);
                return new List<NewsItem>();
            }
        }

        /// <summary>Online: the signed feed, checked with keys and cached; offline or on any
        /// failure: the cache.</summary>
        public static async Task<List<NewsItem>> LoadAsync(MirrorClient client, TrustedKeySet keys,
            LauncherPaths paths, bool online, CancellationToken ct)
        {
            if (online)
            {
                try
                {
                    byte[] signed = await client.GetSmallAsync("news.json", secure: true, maxBytes: MaxNewsBytes,
                        ct, acceptBody: b =>
                        {
                            try { Parse(ChannelSignature.Open(b, keys)); return null; }
                            catch (LauncherException e) { return e.Message; }
                            catch (JsonException je) { return "news payload is not valid JSON: " + je.Message; }
                        }).ConfigureAwait(false);
                    byte[] payload = ChannelSignature.Open(signed, keys);
                    var items = Parse(payload);
                    // Only a verified payload is cached, so the cache holds nothing unsigned.
                    try { FileUtil.WriteAtomic(CachePath(paths), payload); }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    { Log.Warn("could not cache the news", e); }
                    Log.Info("news: " + items.Count + " item(s) from the mirror");
                    return items;
                }
                catch (Exception e) when (e is LauncherException || e is JsonException || e is IOException
                                          || e is UnauthorizedAccessException)
                {
                    Log.Warn("news feed unavailable, showing the cache: " + e.Message, e);
                }
            }
            return LoadCached(paths);
        }

        /// <summary>{"schema":1,"items":[{"date":"YYYY-MM-DD","title":{..},"text":{..},"url":".."}]}, newest first.</summary>
        private static List<NewsItem> Parse(byte[] payload)
        {
            var list = new List<NewsItem>();
            foreach (var o in Json.ParseObject(payload).GetArray("items"))
            {
                var io = o as JsonObject;
                if (io == null) throw new JsonException("items[] entry is not an object");
                DateTime date;
                if (!DateTime.TryParseExact(io["date"] as string, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out date))
                {
                    Log.Warn("news item with a bad date skipped: " + (io["date"] ?? "null"));
                    continue;
                }
                var n = new NewsItem { Date = date };
                ReadTexts(io.GetObjectOrNull("title"), n.Title);
                ReadTexts(io.GetObjectOrNull("text"), n.Text);
                // Only a web link is kept: the window opens it with the shell.
                var url = io["url"] as string;
                n.Url = ChannelInfo.IsWebUrl(url) ? url : null;
                list.Add(n);
            }
            return list.OrderByDescending(n => n.Date).ToList();
        }

        private static void ReadTexts(JsonObject o, Dictionary<string, string> into)
        {
            if (o == null) return;
            foreach (var k in o.Keys)
            {
                var s = o[k] as string;
                if (s != null) into[k] = s;
            }
        }
    }
}
