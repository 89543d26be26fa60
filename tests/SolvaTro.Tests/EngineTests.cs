using System;
using System.IO;
using System.Linq;
using System.Threading;
using SolvaTro.Core;
using Xunit;

namespace SolvaTro.Tests
{
    public class EngineTests
    {
        private static LauncherEngine Engine(TestMirror m)
        {
            var options = new LauncherOptions { Portable = true };
            options.CdnOverride.AddRange(m.Urls);
            options.TrustKeyFiles.Add(SignatureTests.TestKeyPem);
            return new LauncherEngine(options, new LauncherPaths(m.InstallRoot), new Settings());
        }

        private static LauncherState Refresh(LauncherEngine e)
        {
            return e.RefreshAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        private static void Update(LauncherEngine e, bool verify = false)
        {
            e.UpdateAsync(verify, CancellationToken.None).GetAwaiter().GetResult();
        }

        [Fact]
        public void UpdateDownloadsTheChangeCopiesTheMoveAndDeletesTheOldPath()
        {
            using (var m = new TestMirror())
            {
                m.Publish("1.0", TestMirror.V1);
                using (var e = Engine(m))
                {
                    Assert.Equal(LauncherState.NotInstalled, Refresh(e));
                    Update(e);
                    Assert.Equal(LauncherState.Ready, e.State);
                }
                m.Publish("2.0", TestMirror.V2);
                using (var e = Engine(m))
                {
                    Assert.Equal(LauncherState.UpdateAvailable, Refresh(e));
                    Update(e);
                    var plan = e.LastPlan;
                    Assert.Equal(new[] { 1, 1, 1, 1 }, new[] { plan.KeepCount, plan.DownloadCount, plan.CopyCount, plan.Deletions.Count });
                    Assert.Equal("2.0", e.Installed.Version);
                    Assert.Equal(LauncherState.Ready, e.State);
                }
                Assert.Equal(TestMirror.V2.OrderBy(k => k.Key), m.GameTree().OrderBy(k => k.Key));
                Assert.Empty(Directory.GetFiles(m.InstallRoot, "*.welvanix-tmp", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void AnInterruptedApplyAsksForARepairAndTheUpdateRepairs()
        {
            using (var m = new TestMirror())
            {
                m.Publish("1.0", TestMirror.V1);
                var paths = new LauncherPaths(m.InstallRoot);
                using (var e = Engine(m))
                {
                    Refresh(e);
                    Update(e);
                    // What an apply cut short leaves: the marker, and a file half written.
                    File.WriteAllBytes(paths.ApplyPending, Json.SerializeUtf8(new PendingApply
                    {
                        Channel = "release", ManifestSha256 = e.Installed.ManifestSha256, Manifest = e.Installed.ToManifest(),
                    }.ToJson()));
                }
                File.WriteAllText(Path.Combine(m.GameDir, "data", "maps.pak"), "maps, unch");
                using (var e = Engine(m))
                {
                    Assert.Equal(LauncherState.UpdateAvailable, Refresh(e));
                    Assert.True(e.RepairNeeded);
                    Update(e);
                    Assert.False(e.RepairNeeded);
                    Assert.Equal(1, e.LastPlan.DownloadCount);
                }
                Assert.False(File.Exists(paths.ApplyPending));
                Assert.Equal(TestMirror.V1.OrderBy(k => k.Key), m.GameTree().OrderBy(k => k.Key));
            }
        }

        [Fact]
        public void AManifestThatIsNotTheChannelsFailsWithManifestHash()
        {
            using (var m = new TestMirror())
            {
                var r = m.Publish("1.0", TestMirror.V1);
                File.AppendAllText(Path.Combine(m.MirrorDirs[0], r.ManifestPath), " ");
                using (var e = Engine(m))
                {
                    Refresh(e);
                    var ex = Assert.Throws<LauncherException>(() => Update(e));
                    Assert.Equal(ErrorCode.ManifestHash, ex.Code);
                    Assert.Equal(LauncherState.Error, e.State);
                }
            }
        }

        [Fact]
        public void AnObjectServedWrongByTheFirstMirrorIsTakenFromTheSecond()
        {
            using (var m = new TestMirror(mirrors: 2))
            {
                m.Publish("1.0", TestMirror.V1);
                foreach (var obj in Directory.GetFiles(Path.Combine(m.MirrorDirs[0], "objects")))
                    File.WriteAllText(obj, "not the object");
                using (var e = Engine(m))
                {
                    Refresh(e);
                    Update(e);
                    Assert.Equal(LauncherState.Ready, e.State);
                }
                Assert.Equal(TestMirror.V1.OrderBy(k => k.Key), m.GameTree().OrderBy(k => k.Key));
            }
        }

        [Fact]
        public void NewsComeNewestFirstAndFromTheCacheOnceTheMirrorIsGone()
        {
            using (var m = new TestMirror())
            {
                m.Publish("1.0", TestMirror.V1, news: "2026-09-12|Old|first\n2026-10-01|New|latest|https://example.com/n\n2026-09-22|Mid|middle\n");
                using (var e = Engine(m))
                {
                    Refresh(e);
                    var news = e.LoadNewsAsync(CancellationToken.None).GetAwaiter().GetResult();
                    Assert.Equal(new[] { "New", "Mid", "Old" }, news.Select(n => NewsItem.Pick(n.Title, "en")));
                }
                m.StopServers();
                using (var e = Engine(m))
                {
                    Refresh(e);
                    Assert.Null(e.Channel);
                    var news = e.LoadNewsAsync(CancellationToken.None).GetAwaiter().GetResult();
                    Assert.Equal(new[] { "New", "Mid", "Old" }, news.Select(n => NewsItem.Pick(n.Title, "en")));
                }
            }
        }

        [Fact]
        public void UninstallLeavesAFileThatInstalledJsonDoesNotName()
        {
            using (var m = new TestMirror())
            {
                m.Publish("1.0", TestMirror.V1);
                using (var e = Engine(m))
                {
                    Refresh(e);
                    Update(e);
                    var mine = Path.Combine(m.GameDir, "data", "my-config.cfg");
                    File.WriteAllText(mine, "user's own");
                    e.Uninstall();
                    Assert.Equal(new[] { "data/my-config.cfg" }, m.GameTree().Keys);
                    Assert.False(Directory.Exists(new LauncherPaths(m.InstallRoot).StateDir));
                }
            }
        }
    }
}
