// A stand-in for the game's CDN, for local runs and tests (not part of the launcher).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

namespace StubMirror
{
    /// <summary>
    /// Publishes a folder of game files as one version into a mirror folder: objects, manifest,
    /// signed channel and (optionally) the launcher exe and the signed news feed.
    /// </summary>
    public static class Publisher
    {
        public static PublishResult Publish(PublishOptions o)
        {
            var keyFile = o.KeyFile ?? Signer.DefaultKeyFile;
            var gameDir = Path.GetFullPath(o.GameDir);
            var r = new PublishResult { Channel = o.Channel, Version = o.Version, Build = o.Build };

            // Relative paths with '/' separators, sorted ordinal.
            var rels = Directory.GetFiles(gameDir, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(gameDir.Length).TrimStart(Path.DirectorySeparatorChar, '/').Replace('\\', '/'))
                .OrderBy(p => p, StringComparer.Ordinal)
                .ToList();
            var files = new List<object>();
            foreach (var rel in rels)
            {
                var content = File.ReadAllBytes(Path.Combine(gameDir, rel));
                var sha = Sha256Hex(content);
                var zsize = WriteObject(o.MirrorDir, sha, content);
                files.Add(new JsonWriter.Obj
                {
                    { "path", rel }, { "size", (long)content.Length }, { "sha256", sha }, { "enc", "gz" }, { "zsize", zsize },
                });
                r.TotalSize += content.Length;
                r.DownloadSize += zsize;
            }
            r.Files = files.Count;

            var manifest = JsonWriter.Utf8(new JsonWriter.Obj
            {
                { "schema", 1L }, { "version", o.Version }, { "build", o.Build }, { "exe", o.Exe }, { "files", files },
            });
            r.ManifestPath = "manifests/" + o.Version + "-" + o.Build + ".json";
            r.ManifestSha256 = Sha256Hex(manifest);
            Write(o.MirrorDir, r.ManifestPath, manifest);

            var channel = new JsonWriter.Obj
            {
                { "schema", 1L },
                { "channel", o.Channel },
                { "published", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) },
                { "game", new JsonWriter.Obj
                    {
                        { "version", o.Version }, { "build", o.Build }, { "manifest", r.ManifestPath },
                        { "manifestSha256", r.ManifestSha256 }, { "exe", o.Exe },
                        { "totalSize", r.TotalSize }, { "downloadSize", r.DownloadSize },
                    }
                },
            };
            if (o.LauncherFile != null)
            {
                var exe = File.ReadAllBytes(o.LauncherFile);
                r.LauncherPath = "launcher/SolvaTro-" + o.LauncherVersion + ".exe";
                Write(o.MirrorDir, r.LauncherPath, exe);
                var launcher = new JsonWriter.Obj
                {
                    { "version", o.LauncherVersion }, { "path", r.LauncherPath },
                    { "sha256", Sha256Hex(exe) }, { "size", (long)exe.Length },
                };
                if (o.MinVersion != null) launcher.Add("minVersion", o.MinVersion);
                channel.Add("launcher", launcher);
            }
            if (o.Site != null || o.Telegram != null)
            {
                var links = new JsonWriter.Obj();
                if (o.Site != null) links.Add("site", o.Site);
                if (o.Telegram != null) links.Add("telegram", o.Telegram);
                channel.Add("links", links);
            }
            Write(o.MirrorDir, "channels/" + o.Channel + ".json", Signer.Envelope(JsonWriter.Utf8(channel), keyFile));

            if (o.NewsFile != null)
                Write(o.MirrorDir, "news.json", Signer.Envelope(JsonWriter.Utf8(NewsPayload(o.NewsFile)), keyFile));
            return r;
        }

        /// <summary>
        /// News lines "YYYY-MM-DD|title|text|url" (url optional; '#' lines and blank lines skipped)
        /// as the news payload, English texts only.
        /// </summary>
        static JsonWriter.Obj NewsPayload(string newsFile)
        {
            var items = new List<object>();
            foreach (var line in File.ReadAllLines(newsFile))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                var parts = line.Split('|');
                if (parts.Length < 3) throw new FormatException("news line needs date|title|text[|url]: " + line);
                var item = new JsonWriter.Obj
                {
                    { "date", parts[0].Trim() },
                    { "title", new JsonWriter.Obj { { "en", parts[1].Trim() } } },
                    { "text", new JsonWriter.Obj { { "en", parts[2].Trim() } } },
                };
                if (parts.Length > 3 && parts[3].Trim().Length > 0) item.Add("url", parts[3].Trim());
                items.Add(item);
            }
            return new JsonWriter.Obj { { "schema", 1L }, { "items", items } };
        }

        /// <summary>Writes objects/&lt;sha&gt; as gzip unless the mirror already has it; returns its size.</summary>
        static long WriteObject(string mirrorDir, string sha, byte[] content)
        {
            var path = Path.Combine(mirrorDir, "objects", sha);
            if (File.Exists(path)) return new FileInfo(path).Length;
            using (var ms = new MemoryStream())
            {
                using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true)) gz.Write(content, 0, content.Length);
                Write(mirrorDir, "objects/" + sha, ms.ToArray());
                return ms.Length;
            }
        }

        static void Write(string mirrorDir, string rel, byte[] bytes)
        {
            var path = Path.Combine(mirrorDir, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }

        public static string Sha256Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }
    }

    /// <summary>What to publish; null optional fields are left out of the mirror.</summary>
    public sealed class PublishOptions
    {
        public string GameDir, MirrorDir, Version, Build, Exe;
        public string Channel = "release";
        /// <summary>Optional launcher exe, published with its version and minimum version.</summary>
        public string LauncherFile, LauncherVersion, MinVersion;
        public string Site, Telegram, NewsFile;
        /// <summary>Null means Signer.DefaultKeyFile.</summary>
        public string KeyFile;
    }

    /// <summary>What one publish wrote.</summary>
    public sealed class PublishResult
    {
        public string Channel, Version, Build;
        public int Files;
        /// <summary>Relative to the mirror, e.g. "manifests/1.0-7.json".</summary>
        public string ManifestPath;
        public string ManifestSha256;
        public long TotalSize, DownloadSize;
        /// <summary>Relative to the mirror, or null when no launcher was published.</summary>
        public string LauncherPath;
    }
}
