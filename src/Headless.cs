/*
 * Runs a launcher command without a window: it reports engine events and results as single-line
 * records on stdout and turns the outcome into an exit code. Run checks the command, prints a
 * LAUNCHER record, then blocks on RunAsync and maps each exception kind to an ERROR record with
 * exit code 1. RunAsync connects the engine's events to Out and does any setup for install or
 * uninstall. It then refreshes and either reports status or checks for a launcher self-update
 * before running update or verify. A self-update swaps the executable and relaunches it as a
 * child, passing its output lines through and returning its exit code.
 */
using SolvaTro.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaTro
{
    /// <summary>
    /// Console mode for automation. stdout carries only single-line records:
    /// LAUNCHER / STATE / PLAN / PROGRESS / STATUS / NEWS / SELFUPDATE / DONE / ERROR.
    /// exit codes:
    ///   0  ok
    ///   1  error (stderr + log explain the cause)
    ///   2  usage error
    /// </summary>
    static class Headless
    {
        /// <summary>
        /// Any command not in this set, including a missing one, ends with an ERROR USAGE record
        /// and exit code 2.
        /// </summary>
        static readonly string[] Commands =
            { "install", "update", "verify", "status", "uninstall" };
        /// <summary>
        /// One lock covers both streams, so lines from engine events, the verbose log and a
        /// relaunched child never interleave within a line.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Both writers stay null until the first write, when EnsureWriters creates them.
        /// </summary>
        static TextWriter _out, _err;

        public static void Out(string line)
        {
            lock (Gate)
            {
                try
                {
                    EnsureWriters();
                    // CR and LF become spaces so every call yields exactly one record; for example
                    // "a\r\nb" is written as "a  b".
                    _out.WriteLine(line.Replace('\r', ' ').Replace('\n', ' '));
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    // A failed write goes only to Trace, so a closed pipe on the reader's side
                    // does not abort the running operation.
                    Trace.WriteLine("SolvaTro: stdout write failed: " + e.Message);
                }
            }
        }

        static void Err(string line)
        {
            lock (Gate)
            {
                try
                {
                    EnsureWriters();
                    // Unlike Out, the text is written as-is, because stderr carries free-form
                    // detail rather than records.
                    _err.WriteLine(line);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    Trace.WriteLine("SolvaTro: stderr write failed: " + e.Message);
                }
            }
        }

        static void EnsureWriters()
        {
            if (_out != null) return;
            // Standard output handle -11 being absent means the process started without a console,
            // so it attaches to the parent's console (-1) before opening the streams.
            if (Native.GetStdHandle(-11) == IntPtr.Zero) Native.AttachConsole(-1);
            // UTF-8 without a BOM keeps the first record free of prefix bytes, and AutoFlush makes
            // each line visible to the reader at once.
            _out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            _err = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true };
        }

        public static int Run(LaunchArgs a, LauncherPaths paths, Settings settings)
        {
            string cmd = a.HeadlessCommand;
            if (cmd == null || !Commands.Contains(cmd))
            {
                Out("ERROR USAGE expected a command: " + string.Join("|", Commands));
                return 2;
            }
            // With --verbose, every log line is also copied to stderr for the rest of the process.
            if (a.Verbose) Log.Line += Err;
            Out("LAUNCHER version=" + AppInfo.Version + " command=" + cmd +
                " root=" + paths.InstallRoot + " game=" + paths.GameDir +
                " portable=" + (a.Options.Portable ? "1" : "0") + " log=" + (Log.FilePath ?? "-"));
            try
            {
                // GetResult rethrows the original exception rather than an AggregateException, so
                // the typed catch clauses below can match it.
                return RunAsync(cmd, a, paths, settings).GetAwaiter().GetResult();
            }
            catch (LauncherException e)
            {
                Log.Error("headless " + cmd + " failed: " + LauncherException.CodeName(e.Code) + " " + e.Message, e.InnerException);
                Out("ERROR " + LauncherException.CodeName(e.Code) + " " + e.Message);
                return 1;
            }
            catch (OperationCanceledException e)
            {
                Log.Warn("headless " + cmd + " cancelled", e);
                Out("ERROR CANCELLED " + e.Message);
                return 1;
            }
            catch (Exception e)
            {
                Log.Error("headless " + cmd + " crashed", e);
                Out("ERROR INTERNAL " + e.GetType().Name + ": " + e.Message);
                return 1;
            }
        }

        static async Task<int> RunAsync(string cmd, LaunchArgs a, LauncherPaths paths, Settings settings)
        {
            using (var engine = new LauncherEngine(a.Options, paths, settings))
            using (var cts = new CancellationTokenSource())
            {
                // For an --update run, the engine waits up to 15 seconds for the game to exit.
                if (a.AutoUpdate) engine.GameExitWait = TimeSpan.FromSeconds(15);
                engine.StateChanged += s => Out("STATE " + s);
                engine.PlanReady += p => Out("PLAN " + p.Summary());
                var lastPrint = DateTime.MinValue;
                ProgressPhase? lastPhase = null;
                // Output is throttled: a line is printed on a phase change, on a final report
                // (Total > 0 and Done >= Total), or at least 1000 ms after the last one. Two
                // reports in the same phase 300 ms apart print only the first, unless the second
                // is final.
                engine.Progress += p =>
                {
                    var now = DateTime.UtcNow;
                    bool final = p.Total > 0 && p.Done >= p.Total;
                    if (p.Phase == lastPhase && !final && (now - lastPrint).TotalMilliseconds < 1000) return;
                    lastPrint = now; lastPhase = p.Phase;
                    Out("PROGRESS phase=" + p.Phase + " done=" + p.Done + " total=" + p.Total +
                        " speed=" + ((long)p.BytesPerSecond).ToString(CultureInfo.InvariantCulture) +
                        " eta=" + (p.Eta.HasValue ? ((long)p.Eta.Value.TotalSeconds).ToString(CultureInfo.InvariantCulture) : "-") +
                        " items=" + p.ItemsDone + "/" + p.ItemsTotal);
                };

                if (cmd == "uninstall")
                {
                    // The executable is scheduled for deletion only when Uninstall returns true,
                    // but DONE and exit code 0 follow either way.
                    if (engine.Uninstall()) Installer.ScheduleSelfDelete(AppInfo.CurrentExePath, paths.InstallRoot);
                    Out("DONE uninstall");
                    return 0;
                }

                // An update with no settings file is treated as an install. The game directory is
                // validated and saved, and a non-portable run also registers the launcher.
                if (cmd == "install" || (cmd == "update" && !File.Exists(paths.SettingsFile)))
                {
                    Installer.ValidateGameDir(paths.GameDir, paths.InstallRoot);
                    settings.GameDir = paths.GameDir;
                    Directory.CreateDirectory(paths.InstallRoot);
                    settings.Save(paths.SettingsFile);
                    if (!a.Options.Portable)
                    {
                        Installer.CopySelf(paths);
                        Installer.WriteRegistry(paths);
                        // The size is read from the file at paths.LauncherExe, which must exist by
                        // this point; FileInfo.Length throws if it does not.
                        Installer.WriteUninstallEntry(paths, null, new FileInfo(paths.LauncherExe).Length);
                        Installer.CreateShortcuts(paths, true);
                    }
                }

                // The refresh sets the State, Installed, Channel and self-update fields that every
                // later step reads.
                await engine.RefreshAsync(cts.Token).ConfigureAwait(false);

                if (cmd == "status")
                {
                    // Versions are printed as Version-Build, or "none" when there is no install or
                    // no channel.
                    Out("STATUS state=" + engine.State +
                        " installed=" + (engine.Installed != null ? engine.Installed.Version + "-" + engine.Installed.Build : "none") +
                        " channel=" + (engine.Channel != null ? engine.Channel.Game.Version + "-" + engine.Channel.Game.Build : "none") +
                        " launcher=" + AppInfo.Version +
                        " selfupdate=" + engine.SelfUpdateNeed +
                        " repair=" + (engine.RepairNeeded ? "1" : "0"));
                    // The newest date shown is taken from the first news item. The link falls back
                    // to a fixed value when the channel has none.
                    var news = await engine.LoadNewsAsync(cts.Token).ConfigureAwait(false);
                    Out("NEWS items=" + news.Count + (news.Count > 0 ? " newest=" + news[0].Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "") +
                        " telegram=" + (engine.Channel?.TelegramLink ?? "https://t.me/example_launcher_news"));
                    Out("DONE status");
                    return 0;
                }

                // This check runs before the update, so after a swap the new launcher performs the
                // update. A non-null result is the relaunched child's exit code, or the code to
                // stop with.
                int? selfUpdateResult = await HandleSelfUpdateAsync(engine, a, paths, cts.Token).ConfigureAwait(false);
                if (selfUpdateResult != null) return selfUpdateResult.Value;

                if (engine.State == LauncherState.Error)
                {
                    // Verify may still run offline from an error state. Any other command rethrows
                    // the recorded error, or an Internal error if none was recorded.
                    if (cmd == "verify" && engine.CanPlayOffline) { /* proceed to Verify offline */ }
                    else throw engine.LastError ?? new LauncherException(ErrorCode.Internal, "err_internal", "error state without an error");
                }
                // Passing true makes UpdateAsync verify the installed files; otherwise it updates
                // normally.
                await engine.UpdateAsync(cmd == "verify", cts.Token).ConfigureAwait(false);
                var inst = engine.Installed;
                Out("DONE " + cmd + " version=" + inst.Version + " build=" + inst.Build +
                    " files=" + inst.Files.Count + " state=" + engine.State);
                return 0;
            }
        }

        /// <returns>a process exit code if the launcher should stop now (after relaunching or if self-update is not possible).</returns>
        static async Task<int?> HandleSelfUpdateAsync(LauncherEngine engine, LaunchArgs a, LauncherPaths paths, CancellationToken ct)
        {
            // Need.None means no self-update applies, and the normal command continues.
            var need = engine.SelfUpdateNeed;
            // A Need value other than None means the channel offers a launcher this process should
            // move to.
            if (need == SelfUpdater.Need.None) return null;
            var offered = engine.AvailableLauncher?.Version ?? "?";
            Out("SELFUPDATE need=" + need + " current=" + AppInfo.Version + " available=" + offered);

            // A relaunched child carries --self-updated-from. If the channel still asks for an
            // update, a mandatory need fails and an optional one continues on the current version,
            // which prevents endless relaunching.
            if (a.SelfUpdatedFrom != null)
            {
                Log.Error("self-update loop guard: already updated from " + a.SelfUpdatedFrom +
                    " in this chain but the channel still wants " + offered, null);
                if (need == SelfUpdater.Need.Mandatory)
                    throw new LauncherException(ErrorCode.SelfUpdateFailed, "err_self_update_failed",
                        "self-update did not take effect (loop guard)");
                return null;
            }
            // When the offer is not newer, updating cannot meet the minimum version, so this
            // throws whatever the need.
            if (!SelfUpdater.OfferIsNewer(engine.AvailableLauncher))
                throw new LauncherException(ErrorCode.LauncherOutdated, "err_launcher_outdated",
                    "launcher " + AppInfo.Version + " is below minVersion " + engine.AvailableLauncher?.MinVersion +
                    " and the channel offers " + offered);
            // When self-update is not possible here, only a mandatory need is fatal.
            if (!SelfUpdater.CanSelfUpdate(paths))
            {
                Log.Warn("self-update skipped: not running from " + paths.LauncherExe, null);
                if (need == SelfUpdater.Need.Mandatory)
                    throw new LauncherException(ErrorCode.LauncherOutdated, "err_launcher_outdated",
                        "launcher " + AppInfo.Version + " < minVersion and cannot self-update from " + AppInfo.CurrentExePath);
                return null;
            }
            string newExe;
            // Only optional failures are caught here. A mandatory failure propagates to Run and
            // exits with code 1.
            try
            {
                newExe = await engine.DownloadSelfUpdateAsync(ct).ConfigureAwait(false);
                SelfUpdater.Swap(paths, newExe);
            }
            catch (LauncherException e) when (need == SelfUpdater.Need.Optional)
            {
                Log.Error("optional self-update failed; continuing with " + AppInfo.Version + ": " + e.Message, e.InnerException);
                Out("SELFUPDATE failed " + LauncherException.CodeName(e.Code) + "; continuing with " + AppInfo.Version);
                // The engine is put back to idle so the update that follows can still run.
                engine.ReturnToIdle();
                return null;
            }
            // Earlier internal flags are dropped and --self-updated-from is added again with this
            // process's version, so the child can detect the loop.
            var newArgs = StripInternal(a.Original);
            newArgs.Add("--self-updated-from");
            newArgs.Add(AppInfo.Version);
            Out("SELFUPDATE swapped; relaunching " + paths.LauncherExe);
            return RelaunchAndWait(paths.LauncherExe, newArgs);
        }

        /// <summary>
        /// Drops --wait-for-mutex, and --self-updated-from together with its value. For example,
        /// {"--headless","update","--self-updated-from","1.2","--wait-for-mutex"} becomes
        /// {"--headless","update"}.
        /// </summary>
        static List<string> StripInternal(string[] argv)
        {
            var r = new List<string>();
            for (int i = 0; i < argv.Length; i++)
            {
                if (argv[i] == "--wait-for-mutex") continue;
                if (argv[i] == "--self-updated-from") { i++; continue; }
                r.Add(argv[i]);
            }
            return r;
        }

        static int RelaunchAndWait(string exe, List<string> args)
        {
            // The child is told to wait for the mutex, which this process releases just below.
            args.Add("--wait-for-mutex");
            // Release ours so the child's wait doesn't deadlock.
            Program.ReleaseMutex();
            // Redirecting the child's streams lets its records reach the caller through this
            // process's own stdout and stderr.
            var psi = new ProcessStartInfo(exe, LaunchArgs.Join(args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                // No WorkingDirectory: the child runs in this process's, so the relative paths in
                // the repeated argv (--trust-key, --install-root) name the same files.
                CreateNoWindow = true,
            };
            Log.Info("headless relaunch: \"" + exe + "\" " + psi.Arguments);
            using (var p = Process.Start(psi))
            {
                // Null Data marks the end of a stream and is skipped.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) Out(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) Err(e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // With asynchronous readers, the parameterless WaitForExit also waits for both
                // redirected streams to finish, so no child line is lost before the exit code is
                // returned as this process's own.
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
