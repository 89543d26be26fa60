// A stand-in for the game's CDN, for local runs and tests (not part of the launcher).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace StubMirror
{
    /// <summary>Command line: parses the arguments and hands them to Publisher or MirrorServer.</summary>
    public static class Program
    {
        const string Usage =
            "usage: StubMirror.exe publish --game DIR --mirror OUT --version V --build B --exe REL [--channel release]\n" +
            "           [--launcher FILE --launcher-version V [--min-version V]] [--site URL] [--telegram URL]\n" +
            "           [--news FILE] [--key PRIVATE.xml]\n" +
            "       StubMirror.exe serve --mirror OUT --port N";

        static readonly string[] PublishOptionNames =
            { "game", "mirror", "version", "build", "exe", "channel", "launcher", "launcher-version", "min-version", "site", "telegram", "news", "key" };

        public static int Main(string[] args)
        {
            var opts = args.Length == 0 ? null : ParseOptions(args);
            if (opts != null && args[0] == "publish") return Publish(opts);
            if (opts != null && args[0] == "serve") return Serve(opts);
            return Fail();
        }

        static int Publish(Dictionary<string, string> a)
        {
            if (a.Keys.Any(k => !PublishOptionNames.Contains(k))) return Fail();
            if (new[] { "game", "mirror", "version", "build", "exe" }.Any(k => !a.ContainsKey(k))) return Fail();
            // --launcher and --launcher-version go together; --min-version needs them.
            if (a.ContainsKey("launcher") != a.ContainsKey("launcher-version")) return Fail();
            if (a.ContainsKey("min-version") && !a.ContainsKey("launcher")) return Fail();
            var r = Publisher.Publish(new PublishOptions
            {
                GameDir = a["game"],
                MirrorDir = a["mirror"],
                Version = a["version"],
                Build = a["build"],
                Exe = a["exe"],
                Channel = Get(a, "channel") ?? "release",
                LauncherFile = Get(a, "launcher"),
                LauncherVersion = Get(a, "launcher-version"),
                MinVersion = Get(a, "min-version"),
                Site = Get(a, "site"),
                Telegram = Get(a, "telegram"),
                NewsFile = Get(a, "news"),
                KeyFile = Get(a, "key"),
            });
            Console.WriteLine("PUBLISHED channel=" + r.Channel + " version=" + r.Version + " build=" + r.Build +
                " files=" + r.Files + " manifestSha256=" + r.ManifestSha256);
            return 0;
        }

        static int Serve(Dictionary<string, string> a)
        {
            int port;
            if (a.Count != 2 || !a.ContainsKey("mirror") || !a.ContainsKey("port") ||
                !int.TryParse(a["port"], NumberStyles.None, CultureInfo.InvariantCulture, out port)) return Fail();
            var root = Path.GetFullPath(a["mirror"]);
            using (var server = new MirrorServer(root, port))
            {
                server.Log = Console.WriteLine;
                Console.WriteLine("SERVING " + server.BaseUrl + " from " + root);
                Thread.Sleep(Timeout.Infinite); // until killed
            }
            return 0;
        }

        /// <summary>"--name value" pairs after the command; null when malformed or repeated.</summary>
        static Dictionary<string, string> ParseOptions(string[] args)
        {
            var d = new Dictionary<string, string>();
            for (var i = 1; i < args.Length; i += 2)
            {
                if (!args[i].StartsWith("--", StringComparison.Ordinal) || i + 1 >= args.Length) return null;
                var name = args[i].Substring(2);
                if (d.ContainsKey(name)) return null;
                d[name] = args[i + 1];
            }
            return d;
        }

        static string Get(Dictionary<string, string> a, string key)
        {
            return a.TryGetValue(key, out var v) ? v : null;
        }

        static int Fail()
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
    }
}
