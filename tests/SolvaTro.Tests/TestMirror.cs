/*
 * Sets up a throwaway publishing environment for launcher tests: a random temp folder holds one
 * folder per stub mirror server, each on its own free port, plus the launcher's install folder.
 * Publish writes a version's files and runs the publisher once per mirror. GameTree reads back
 * what was installed. Dispose stops the servers before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StubMirror;

namespace SolvaTro.Tests
{
    /// <summary>
    /// A temp folder with a game tree that a test publishes to one or more stub mirrors served on
    /// 127.0.0.1, and an install root for the launcher.
    /// </summary>
    internal sealed class TestMirror : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this folder already exists when
        /// the mirror folders are placed under it.
        /// </summary>
        public readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "solvatro-" + Path.GetRandomFileName())).FullName;
        public readonly List<string> MirrorDirs = new List<string>();
        private readonly List<MirrorServer> _servers = new List<MirrorServer>();
        /// <summary>
        /// Kept in the same order as MirrorDirs, so Urls[i] serves MirrorDirs[i].
        /// </summary>
        public readonly List<string> Urls = new List<string>();

        public TestMirror(int mirrors = 1)
        {
            for (int i = 0; i < mirrors; i++)
            {
                var dir = Directory.CreateDirectory(Path.Combine(Root, "mirror" + i)).FullName;
                MirrorDirs.Add(dir);
                var port = MirrorServer.FreePort();
                _servers.Add(new MirrorServer(dir, port));
                Urls.Add("http://127.0.0.1:" + port + "/");
            }
        }

        public string InstallRoot { get { return Path.Combine(Root, "install"); } }
        public string GameDir { get { return Path.Combine(InstallRoot, "game"); } }
        public string Cdn { get { return string.Join(";", Urls); } }

        /// <summary>Writes the given files (relative path -> text) as a game folder and publishes them to every mirror.</summary>
        public PublishResult Publish(string version, IDictionary<string, string> files, string news = null, string launcher = null)
        {
            var game = Path.Combine(Root, "src-" + version);
            foreach (var f in files)
            {
                var p = Path.Combine(game, f.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, f.Value);
            }
            string newsFile = null;
            // The news text always goes to the same news.txt, so a later Publish with news
            // replaces an earlier one.
            if (news != null) File.WriteAllText(newsFile = Path.Combine(Root, "news.txt"), news);
            PublishResult r = null;
            foreach (var m in MirrorDirs)
            {
                r = Publisher.Publish(new PublishOptions
                {
                    GameDir = game, MirrorDir = m, Version = version, Build = "b" + version, Exe = "Game.exe",
                    NewsFile = newsFile, Telegram = "https://t.me/test_news",
                    LauncherFile = launcher, LauncherVersion = launcher != null ? "1.0.1" : null,
                });
            }
            // Every mirror gets the same options and only the last mirror's result is returned;
            // with zero mirrors this is null.
            return r;
        }

        /// <summary>Relative path -> text of every file now in the game folder.</summary>
        public Dictionary<string, string> GameTree()
        {
            // Keys drop the GameDir prefix and its separator and use '/', so they compare directly
            // with the keys of V1 or V2.
            return Directory.GetFiles(GameDir, "*", SearchOption.AllDirectories)
                .ToDictionary(f => f.Substring(GameDir.Length + 1).Replace('\\', '/'), File.ReadAllText);
        }

        public void StopServers()
        {
            foreach (var s in _servers) s.Dispose();
            // Clearing the list means a Dispose after StopServers does not dispose the servers a
            // second time.
            _servers.Clear();
        }

        public void Dispose()
        {
            StopServers();
            // A folder that cannot be deleted is left behind rather than failing the test.
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// V1 and V2 share maps.pak unchanged, differ in Game.exe's text, and hold the same sounds
        /// text under two paths.
        /// </summary>
        public static readonly Dictionary<string, string> V1 = new Dictionary<string, string>
        {
            ["Game.exe"] = "game v1",
            ["data/maps.pak"] = "maps, unchanged between versions",
            ["data/sounds.pak"] = "sounds that move in v2",
        };

        /// <summary>V1 with Game.exe changed and data/sounds.pak moved to audio/sounds.pak.</summary>
        public static readonly Dictionary<string, string> V2 = new Dictionary<string, string>
        {
            ["Game.exe"] = "game v2",
            ["data/maps.pak"] = "maps, unchanged between versions",
            ["audio/sounds.pak"] = "sounds that move in v2",
        };
    }
}
