/*
 * Tests the launcher engine in-process against a TestMirror. Each test publishes one or more
 * versions to the stub mirror, builds an engine with Engine, runs RefreshAsync and UpdateAsync,
 * and then checks the engine's state, its last plan and the game tree on disk. Every engine is
 * disposed before the next one is built. So a fresh engine only knows what the previous one left
 * in the install root, which is how these tests simulate a restart between steps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolvaTro.Core;
using Xunit;

namespace SolvaTro.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Puts the test mirrors' URLs into CdnOverride and trusts the stub's public key, so
        /// channels signed by the stub Signer verify. Portable mode is on and a fresh Settings
        /// holds the defaults.
        /// </summary>
        private static LauncherEngine Engine(TestMirror m)
        {
            var options = new LauncherOptions { Portable = true };
            options.CdnOverride.AddRange(m.Urls);
            options.TrustKeyFiles.Add(SignatureTests.TestKeyPem);
            return new LauncherEngine(options, new LauncherPaths(m.InstallRoot), new Settings());
        }

        private static Task<LauncherState> Refresh(LauncherEngine e)
        {
            return e.RefreshAsync(CancellationToken.None);
        }

        private static Task Update(LauncherEngine e)
        {
            // The false first argument is passed the same way by every update in these tests.
            return e.UpdateAsync(false, CancellationToken.None);
        }

        [Fact]
        public async Task AnInterruptedApplyAsksForARepairAndTheUpdateRepairs()
        {
            using (var m = new TestMirror())
            {
                m.Publish("1.0", TestMirror.V1);
                var paths = new LauncherPaths(m.InstallRoot);
                using (var e = Engine(m))
                {
                    await Refresh(e);
                    await Update(e);
                    // What an apply cut short leaves: the marker, and a file half written.
                    File.WriteAllBytes(paths.ApplyPending, Json.SerializeUtf8(new PendingApply
                    {
                        Channel = "release", ManifestSha256 = e.Installed.ManifestSha256, Manifest = e.Installed.ToManifest(),
                    }.ToJson()));
                }
                // Each engine is disposed before the files are changed on disk. This short text
                // stands for a file that was cut off in mid-write, and the repair is expected to
                // download this one file again.
                File.WriteAllText(Path.Combine(m.GameDir, "data", "maps.pak"), "maps, unch");
                using (var e = Engine(m))
                {
                    // The installed version matches the channel, but the pending-apply marker is
                    // expected to make refresh report UpdateAvailable and set RepairNeeded.
                    Assert.Equal(LauncherState.UpdateAvailable, await Refresh(e));
                    Assert.True(e.RepairNeeded);
                    await Update(e);
                    Assert.False(e.RepairNeeded);
                    Assert.Equal(1, e.LastPlan.DownloadCount);
                }
                // After the repair, the marker must be gone and the tree must match V1 exactly,
                // with no leftover or missing file.
                Assert.False(File.Exists(paths.ApplyPending));
                Assert.Equal(TestMirror.V1.OrderBy(k => k.Key), m.GameTree().OrderBy(k => k.Key));

                // An unreadable installed.json is suspect too: repair, not a fresh install.
                File.WriteAllText(paths.InstalledJson, "{\"schema\":1,");
                // installed.json now holds truncated JSON. This is expected to count as a repair,
                // not a fresh install, and the game files already match V1, so DownloadCount is 0.
                using (var e = Engine(m))
                {
                    Assert.Equal(LauncherState.UpdateAvailable, await Refresh(e));
                    Assert.True(e.RepairNeeded);
                    await Update(e);
                    Assert.Equal(LauncherState.Ready, e.State);
                    Assert.Equal(0, e.LastPlan.DownloadCount);
                }
            }
        }

        [Fact]
        public async Task AnUpdateNeverDeletesThroughALinkedFolder()
        {
            using (var m = new TestMirror())
            {
                m.Publish("1.0", TestMirror.V1);
                using (var e = Engine(m))
                {
                    await Refresh(e);
                    await Update(e);
                }
                // data/ now lives elsewhere, with a link in its place; v2 drops data/sounds.pak.
                var elsewhere = Path.Combine(m.Root, "elsewhere");
                Directory.Move(Path.Combine(m.GameDir, "data"), elsewhere);
                // Starts the external ln command to make a symbolic link, so this test needs a
                // system with ln on its path.
                Process.Start("ln", "-s " + elsewhere + " " + Path.Combine(m.GameDir, "data")).WaitForExit();
                m.Publish("2.0", TestMirror.V2);
                using (var e = Engine(m))
                {
                    await Refresh(e);
                    var ex = await Assert.ThrowsAsync<LauncherException>(() => Update(e));
                    Assert.Equal(ErrorCode.UnsafePath, ex.Code);
                }
                Assert.True(File.Exists(Path.Combine(elsewhere, "sounds.pak")));
            }
        }

        [Fact]
        public async Task AManifestThatIsNotTheChannelsFailsWithManifestHash()
        {
            using (var m = new TestMirror())
            {
                var r = m.Publish("1.0", TestMirror.V1);
                // One appended space changes the manifest's bytes and so its SHA-256. The signed
                // channel still verifies, but it names the old hash, so the update must fail with
                // ManifestHash and leave the engine in Error.
                File.AppendAllText(Path.Combine(m.MirrorDirs[0], r.ManifestPath), " ");
                using (var e = Engine(m))
                {
                    await Refresh(e);
                    var ex = await Assert.ThrowsAsync<LauncherException>(() => Update(e));
                    Assert.Equal(ErrorCode.ManifestHash, ex.Code);
                    Assert.Equal(LauncherState.Error, e.State);
                }
            }
        }

        [Fact]
        public async Task AnObjectServedWrongByTheFirstMirrorIsTakenFromTheSecond()
        {
            // Every object in the first mirror is rewritten with valid gzip of three other bytes.
            // The update is expected to notice the size or hash mismatch per object, fetch each
            // one from the second mirror, and end Ready with the exact V1 tree.
            using (var m = new TestMirror(mirrors: 2))
            {
                m.Publish("1.0", TestMirror.V1);
                // Well-formed gzip, but of other bytes: only the size and sha256 checks can tell.
                foreach (var obj in Directory.GetFiles(Path.Combine(m.MirrorDirs[0], "objects")))
                    using (var gz = new GZipStream(File.Create(obj), CompressionMode.Compress))
                        gz.Write(new byte[] { 1, 2, 3 }, 0, 3);
                using (var e = Engine(m))
                {
                    await Refresh(e);
                    await Update(e);
                    Assert.Equal(LauncherState.Ready, e.State);
                }
                Assert.Equal(TestMirror.V1.OrderBy(k => k.Key), m.GameTree().OrderBy(k => k.Key));
            }
        }

        [Fact]
        public async Task NewsComeNewestFirstAndFromTheCacheOnceTheMirrorIsGone()
        {
            using (var m = new TestMirror())
            {
                // The three news lines are published out of date order, and the test expects the
                // titles newest first.
                m.Publish("1.0", TestMirror.V1, news: "2026-09-12|Old|first\n2026-10-01|New|latest|https://example.com/n\n2026-09-22|Mid|middle\n");
                using (var e = Engine(m))
                {
                    await Refresh(e);
                    var news = await e.LoadNewsAsync(CancellationToken.None);
                    Assert.Equal(new[] { "New", "Mid", "Old" }, news.Select(n => NewsItem.Pick(n.Title, "en")));
                }
                // With the servers stopped, refresh gets no channel (Channel is null). The news
                // must still come back in the same order, read from what the first engine cached
                // under the install root.
                m.StopServers();
                using (var e = Engine(m))
                {
                    await Refresh(e);
                    Assert.Null(e.Channel);
                    var news = await e.LoadNewsAsync(CancellationToken.None);
                    Assert.Equal(new[] { "New", "Mid", "Old" }, news.Select(n => NewsItem.Pick(n.Title, "en")));
                }
            }
        }
    }
}
