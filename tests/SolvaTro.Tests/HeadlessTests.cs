/*
 * Runs the built launcher as a separate process under Mono, once for each headless command,
 * against a TestMirror's HTTP servers. Each test checks the exit code and the one-line stdout
 * records (PLAN, DONE, STATUS, NEWS, SELFUPDATE, LAUNCHER, ERROR). Every job is a new process, so
 * one job hands state to the next only through the install root, the game folder and the Mono
 * registry under the test's own home folder. The tests need mono on the path and SolvaTro.exe next
 * to the test assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SolvaTro.Tests
{
    /// <summary>Every headless job through the built SolvaTro.exe under Mono, against the stub mirror.</summary>
    public class HeadlessTests
    {
        private static readonly string BuiltExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolvaTro.exe");

        /// <summary>
        /// Runs an exe under Mono with HOME in the test's folder, so Mono's registry file is the
        /// test's own. Returns the exit code and the stdout records.
        /// </summary>
        private static (int Code, List<string> Lines) Run(TestMirror m, string exe, params string[] args)
        {
            // Each argument is wrapped in double quotes, so a path with spaces stays one argument
            // for the child.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                // As in the README: run from the repository root, naming the key by a relative path.
                WorkingDirectory = SignatureTests.RepoRoot(),
            };
            // MONO_IOMAP=all asks Mono to map Windows-style paths (backslashes, case) onto the
            // real file system.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Creates the home folder inside the test's root, so registry writes in standard
            // installs land there and are removed with the test folder.
            psi.EnvironmentVariables["HOME"] = Directory.CreateDirectory(Path.Combine(m.Root, "home")).FullName;
            using (var p = Process.Start(psi))
            {
                // Stderr is read asynchronously and thrown away, so the child cannot stall on a
                // full stderr pipe while stdout is read line by line below.
                p.ErrorDataReceived += (s, e) => { };
                p.BeginErrorReadLine();
                var lines = new List<string>();
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null) lines.Add(line);
                // The read loop ends only when the child closes stdout. After that, the test waits
                // at most 120000 ms (two minutes) for the exit.
                Assert.True(p.WaitForExit(120000), "the launcher did not exit");
                return (p.ExitCode, lines);
            }
        }

        /// <summary>A headless job against the test's mirrors, trusting the stub's key.</summary>
        private static (int Code, List<string> Lines) Job(TestMirror m, string command, bool portable = true, string exe = null)
        {
            // The key is given by a relative path, which resolves because Run sets the working
            // directory to the repository root.
            var args = new List<string> { "--headless", command, "--install-root", m.InstallRoot, "--cdn", m.Cdn, "--trust-key", "stubs/mirror/test-key.pem" };
            if (portable) args.Add("--portable");
            return Run(m, exe ?? BuiltExe, args.ToArray());
        }

        private static void AssertTree(Dictionary<string, string> expected, TestMirror m)
        {
            Assert.Equal(expected.OrderBy(k => k.Key), m.GameTree().OrderBy(k => k.Key));
        }

        [Fact]
        public void SelftestPasses()
        {
            // No mirrors are started, because the self-test does not use the network.
            using (var m = new TestMirror(mirrors: 0))
            {
                var r = Run(m, BuiltExe, "--selftest");
                Assert.Equal("SELFTEST PASS", r.Lines.Last());
                Assert.Equal(0, r.Code);
            }
        }

        [Fact]
        public void InstallPortable()
        {
            using (var m = new TestMirror())
            {
                m.Publish("1.0", TestMirror.V1);
                var r = Job(m, "install");
                Assert.Equal(0, r.Code);
                // In a portable install, V1's three files are written, the state is Ready, and no
                // copy of the launcher exe appears in the install root.
                Assert.Equal("DONE install version=1.0 build=b1.0 files=3 state=Ready", r.Lines.Last());
                AssertTree(TestMirror.V1, m);
                Assert.False(File.Exists(Path.Combine(m.InstallRoot, "SolvaTro.exe")));
            }
        }

        [Fact]
        public void InstallStandardCopiesTheLauncherAndWritesTheRegistry()
        {
            using (var m = new TestMirror())
            {
                m.Publish("1.0", TestMirror.V1);
                var r = Job(m, "install", portable: false);
                Assert.Equal(0, r.Code);
                Assert.StartsWith("DONE install version=1.0", r.Lines.Last());
                // A standard install must copy the running exe byte for byte into the install root
                // and write launcher.json there.
                Assert.Equal(File.ReadAllBytes(BuiltExe), File.ReadAllBytes(Path.Combine(m.InstallRoot, "SolvaTro.exe")));
                Assert.True(File.Exists(Path.Combine(m.InstallRoot, "launcher.json")));
                // Mono stores the CurrentUser registry as values.xml files under
                // HOME/.mono/registry, which is why HOME was moved in Run.
                var reg = Path.Combine(m.Root, "home", ".mono", "registry", "CurrentUser", "software");
                var values = File.ReadAllText(Path.Combine(reg, "brirovex", "solvatro", "values.xml"));
                Assert.Contains(">" + m.InstallRoot + "<", values);
                Assert.Contains(">" + m.GameDir + "<", values);
                var entry = File.ReadAllText(Path.Combine(reg, "microsoft", "windows", "currentversion", "uninstall", "solvatro", "values.xml"));
                // In the uninstall entry the quote after the exe is stored escaped as &quot;, and
                // the command line is expected to end in --uninstall.
                Assert.Contains("SolvaTro.exe&quot; --uninstall", entry);
            }
        }

        [Fact]
        public void UpdateDownloadsTheChangeCopiesTheMoveAndDeletesTheOldPath()
        {
            using (var m = new TestMirror())
            {
                m.Publish("1.0", TestMirror.V1);
                Assert.Equal(0, Job(m, "install").Code);
                m.Publish("2.0", TestMirror.V2);
                var r = Job(m, "update");
                Assert.Equal(0, r.Code);
                // Single asserts that there is exactly one PLAN record. From V1 to V2, one file is
                // kept, one is copied from a local file, one is downloaded and one old path is
                // deleted, in update mode.
                var plan = r.Lines.Single(l => l.StartsWith("PLAN ", StringComparison.Ordinal));
                Assert.StartsWith("PLAN keep=1 reuse=0 copy=1 download=1 ", plan);
                Assert.Contains(" delete=1 files=3 mode=update", plan);
                Assert.Equal("DONE update version=2.0 build=b2.0 files=3 state=Ready", r.Lines.Last());
                AssertTree(TestMirror.V2, m);

                // A file becomes a folder (audio/sounds.pak) and a folder becomes a file (data).
                var v3 = new Dictionary<string, string>
                {
                    ["Game.exe"] = "game v2",
                    ["data"] = "data, now a file",
                    ["audio/sounds.pak/hd.pak"] = "sounds, now in a folder",
                };
                // v3 turns the path audio/sounds.pak into a folder and the folder data into a
                // file, so the update must remove one kind of entry before writing the other at
                // the same path.
                m.Publish("3.0", v3);
                r = Job(m, "update");
                Assert.Equal("DONE update version=3.0 build=b3.0 files=3 state=Ready", r.Lines.Last());
                AssertTree(v3, m);
            }
        }

        [Fact]
        public void VerifyRepairsADamagedFileAndChecksOfflineAgainstTheLocalManifest()
        {
            using (var m = new TestMirror())
            {
                m.Publish("1.0", TestMirror.V1);
                Assert.Equal(0, Job(m, "install").Code);
                // Changing this one file by hand makes the online verify keep two files and
                // download one.
                File.WriteAllText(Path.Combine(m.GameDir, "data", "maps.pak"), "maps, changed by hand!!!");
                var r = Job(m, "verify");
                Assert.Equal(0, r.Code);
                Assert.Contains(r.Lines, l => l.StartsWith("PLAN keep=2 reuse=0 copy=0 download=1 ", StringComparison.Ordinal) && l.EndsWith("mode=verify"));
                AssertTree(TestMirror.V1, m);

                // With the servers gone, verify checks against the local manifest. The file was
                // repaired just before, so all three are kept, and the run still exits with 0 and
                // state Offline.
                m.StopServers();
                r = Job(m, "verify");
                Assert.Equal(0, r.Code);
                Assert.Contains(r.Lines, l => l.StartsWith("PLAN keep=3 ", StringComparison.Ordinal) && l.EndsWith("mode=verify"));
                Assert.Equal("DONE verify version=1.0 build=b1.0 files=3 state=Offline", r.Lines.Last());
            }
        }

        [Fact]
        public void StatusReportsVersionsAndNews()
        {
            using (var m = new TestMirror())
            {
                m.Publish("1.0", TestMirror.V1, news: "2026-09-12|Old|first\n2026-10-01|New|latest\n");
                Assert.Equal(0, Job(m, "install").Code);
                var r = Job(m, "status");
                Assert.Equal(0, r.Code);
                // Installed and channel versions are printed as version-build. The launcher's own
                // version is 1.0.0.
                Assert.Contains(r.Lines, l => l.StartsWith("STATUS state=Ready installed=1.0-b1.0 channel=1.0-b1.0 launcher=1.0.0 ", StringComparison.Ordinal));
                // Two news items are published. The record gives their count, the newest date, and
                // the telegram link from the channel's links.
                Assert.Contains("NEWS items=2 newest=2026-10-01 telegram=https://t.me/test_news", r.Lines);
                Assert.Equal("DONE status", r.Lines.Last());
            }
        }

        [Fact]
        public void UninstallRemovesWhatTheLauncherWroteAndNothingElse()
        {
            using (var m = new TestMirror())
            {
                m.Publish("1.0", TestMirror.V1);
                Assert.Equal(0, Job(m, "install").Code);
                // A file the launcher never wrote must survive the uninstall, while every
                // installed file must go.
                File.WriteAllText(Path.Combine(m.GameDir, "data", "my-config.cfg"), "the player's own");
                var r = Job(m, "uninstall");
                Assert.Equal(0, r.Code);
                Assert.Equal("DONE uninstall", r.Lines.Last());
                Assert.Equal(new[] { "data/my-config.cfg" }, m.GameTree().Keys);
                // Only the game folder is expected to remain in the install root, which is still
                // there for the player's own file. launcher.json and the launcher copy must be
                // gone.
                Assert.Equal(new[] { "game" }, Directory.GetFileSystemEntries(m.InstallRoot).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void SelfUpdateSwapsInTheOfferedLauncherAndRelaunchesOnce()
        {
            using (var m = new TestMirror())
            {
                // The launcher offered by the mirror is this same built exe, published as a newer
                // launcher version.
                m.Publish("1.0", TestMirror.V1, launcher: BuiltExe);
                Assert.Equal(0, Job(m, "install", portable: false).Code);
                var installed = Path.Combine(m.InstallRoot, "SolvaTro.exe");
                // Runs the installed copy, so the swap replaces that file and not BuiltExe.
                var r = Job(m, "update", portable: false, exe: installed);
                Assert.Equal(0, r.Code);
                // The relaunched process writes to the same stdout, so each run's records appear.
                // The swapped-in exe still reports 1.0.0, so both runs see the offer, but only one
                // swap and relaunch may happen.
                Assert.Equal(2, r.Lines.Count(l => l.StartsWith("SELFUPDATE need=Optional current=1.0.0 available=1.0.1", StringComparison.Ordinal)));
                Assert.Equal(1, r.Lines.Count(l => l == "SELFUPDATE swapped; relaunching " + installed));
                Assert.Equal(2, r.Lines.Count(l => l.StartsWith("LAUNCHER ", StringComparison.Ordinal)));
                Assert.StartsWith("DONE update version=1.0 ", r.Lines.Last());
            }
        }

        [Fact]
        public void ErrorsEndInOneErrorRecordAndTheirExitCode()
        {
            using (var m = new TestMirror())
            {
                m.Publish("1.0", TestMirror.V1);

                // Without a command, the run is expected to exit with 2 and an ERROR USAGE record.
                var r = Run(m, BuiltExe, "--headless", "--portable", "--install-root", m.InstallRoot);
                Assert.Equal(2, r.Code);
                Assert.StartsWith("ERROR USAGE ", r.Lines.Last());

                // Without --trust-key, the stub's signature is not trusted, so the run exits with
                // 1 and an ERROR CHANNEL_SIGNATURE record.
                r = Run(m, BuiltExe, "--headless", "install", "--portable", "--install-root", m.InstallRoot, "--cdn", m.Cdn);
                Assert.Equal(1, r.Code);
                Assert.StartsWith("ERROR CHANNEL_SIGNATURE ", r.Lines.Last());

                m.StopServers();
                // With the servers stopped, even a trusted install fails with exit code 1 and an
                // ERROR NETWORK record.
                r = Job(m, "install");
                Assert.Equal(1, r.Code);
                Assert.StartsWith("ERROR NETWORK ", r.Lines.Last());
            }
        }
    }
}
