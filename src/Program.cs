/*
 * Starts the launcher and picks one run mode from the command line. Usage errors, the self-test
 * and the screenshot run return before any install root is resolved. Headless runs and the GUI
 * first take a named mutex tied to the install root, so only one instance works on those files. A
 * GUI instance that loses the mutex signals the winner through named events instead of starting; a
 * background thread in the winner turns them into ActivationRequested and UpdateRequested, which
 * RunGui moves onto the WPF dispatcher. RestartInto releases the mutex before starting another
 * copy so that copy can take it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SolvaTro.Core;

namespace SolvaTro {
    internal static class Program {
        /// <summary>
        /// The single-instance mutex, and whether WaitOne actually gave us ownership: it is created
        /// without initial ownership, and releasing a mutex we do not own throws.
        /// </summary>
        private static Mutex _mutex;
        private static bool _mutexOwned;
        private static EventWaitHandle _activate;     // "show the window" — separate from the main mutex so a second instance can focus us without touching the files
        /// <summary>
        /// Set from raw argv as the very first step, so Crash can print a one-line error instead of
        /// a dialog even when argument parsing itself fails.
        /// </summary>
        private static bool _headless;
        /// <summary>
        /// Raised on the "activation" background thread, not the UI thread, so handlers must
        /// marshal to the dispatcher as RunGui does.
        /// </summary>
        public static event Action ActivationRequested;
        public static event Action UpdateRequested;
        private static EventWaitHandle _updateRequest; // the "--update" summons — the running window checks the server NOW
        /// <summary>
        /// 0 until the first crash report; Crash flips it to 1 atomically, so an exception that
        /// reaches both the dispatcher and the AppDomain handlers is reported only once.
        /// </summary>
        private static int _crashing;

        // -------------------------------------------------------------------------------- entry

        [STAThread]
        public static int Main(string[] argv) {
            _headless = argv.Contains("--headless") || argv.Contains("--selftest") || argv.Contains("--screenshot");
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash(e.ExceptionObject as Exception, "AppDomain");
            // Marking the exception observed means it is only logged and does not escalate.
            TaskScheduler.UnobservedTaskException += (s, e) => { Log.Error("unobserved task exception", e.Exception); e.SetObserved(); };

            LaunchArgs args;
            try { args = LaunchArgs.Parse(argv); }
            catch (LauncherException e) {
                // Exit codes used here: 0 done, 1 failure, 2 usage error, 3 another instance holds
                // the install root.
                if (_headless) { Headless.Out("ERROR USAGE " + e.Message); return 2; }
                ShowMessage(e.Message, true);
                return 2;
            }
            // The self-test needs no install paths, settings or log file; it writes only headless
            // output.
            if (args.SelfTest) return SelfTest.Run();

            if (args.ScreenshotDir != null) {
                // Screenshot runs log to a temp folder so no install folder is touched.
                Log.Init(Path.Combine(Path.GetTempPath(), "SolvaTro-screens-log"));
                return UI.Screenshots.Run(args);
            }

            LauncherPaths paths = new LauncherPaths(ResolveInstallRoot(args));
            // Example: the exe started from a download folder with no flags gives portable false
            // and setupMode true; the same exe started from inside the install root gives portable
            // true and setupMode false unless --install is passed.
            bool portable = args.Options.Portable || args.Headless || PathSafety.SamePath(Path.GetDirectoryName(AppInfo.CurrentExePath), paths.InstallRoot);
            bool setupMode = !args.Options.Portable && !args.Headless && (!portable || args.Install);
            // Setup logs to temp because the install root may not exist yet; an uninstall logs
            // into the install's own logs folder.
            Log.Init(setupMode && !args.Uninstall ? Path.Combine(Path.GetTempPath(), "SolvaTro-setup") : paths.LogsDir);
            Log.Info("==== SolvaTro " + AppInfo.Version + " start: exe=" + AppInfo.CurrentExePath + " args=" + LaunchArgs.Join(argv) + " root=" + paths.InstallRoot + " mode=" + (args.Headless ? "headless" : setupMode ? "setup" : "normal"));
            if (args.Unknown.Count > 0) Log.Warn("ignored unknown args: " + string.Join(" ", args.Unknown), null);

            Settings settings = Settings.Load(paths.SettingsFile);
            string lang = args.Lang ?? (args.Headless ? "en" : settings.Language);   // the per-run --lang wins over the saved one: headless speaks to agents in English
            L.Init(lang);
            ApplyGameDir(paths, settings, setupMode);

            // The default root uses one fixed name; an overridden root appends the first 16 hex
            // characters of the SHA-256 of the lowercased root, so instances on different roots do
            // not block each other while case variants of one root share a mutex.
            string mutexName = args.Options.InstallRootOverride == null ? "Local\\BriroVex.SolvaTro" : "Local\\BriroVex.SolvaTro." + ShortHash(paths.InstallRoot.ToLowerInvariant());
            string activateName = args.Options.InstallRootOverride == null ? "Local\\BriroVex.SolvaTro.Activate" : "Local\\BriroVex.SolvaTro.Activate." + ShortHash(paths.InstallRoot.ToLowerInvariant());

            // Not run during an uninstall.
            if (!args.Uninstall && SelfUpdater.CanSelfUpdate(paths)) SelfUpdater.CleanupOldExe(paths, !args.Headless);

            if (args.Headless) {
                // With --wait-for-mutex the wait lasts up to 15 seconds; otherwise 0 ms means a
                // single try.
                if (!AcquireMutex(mutexName, args.WaitForMutex ? 15000 : 0)) { Headless.Out("ERROR BUSY another launcher instance is working with " + paths.InstallRoot); return 3; }
                try { return Headless.Run(args, paths, settings); }
                finally { ReleaseMutex(); }
            }

            // A losing GUI instance never touches the files: it only signals the holder and exits.
            if (!AcquireMutex(mutexName, args.WaitForMutex ? 15000 : 0)) {
                if (args.Uninstall) { ShowMessage(L.S("close_launcher_first"), false); return 3; }
                Log.Info("another instance is running; asking it to come to the front" + (args.AutoUpdate ? " and to refresh + update" : ""));
                if (args.AutoUpdate) SignalEvent(activateName + ".update"); // before the raise, so the window already sees the request when it looks
                SignalEvent(activateName);
                return 0;
            }
            try {
                // The hand-off runs while we hold the mutex; RestartInto releases it first so the
                // installed copy can take it, and the finally below then finds nothing to release.
                if (setupMode && !args.Install && !args.Uninstall && TryHandOffToInstalled(paths, args)) return 0;
                // main window => the single instance listens for "bring yourself forward" signals
                _activate = new EventWaitHandle(false, EventResetMode.AutoReset, activateName);
                _updateRequest = new EventWaitHandle(false, EventResetMode.AutoReset, activateName + ".update");
                new Thread(() => {
                    // WaitAny reports the lowest signalled index, so when both are set the
                    // activation is handled first and the update on the next pass.
                    WaitHandle[] both = new WaitHandle[] { _activate, _updateRequest };
                    while (true) {
                        // A disposed handle ends the loop instead of throwing on this thread.
                        int idx; try { idx = WaitHandle.WaitAny(both); } catch (ObjectDisposedException) { break; }
                        // An update request also raises activation, so the window comes to the
                        // front while it checks.
                        if (idx == 1) UpdateRequested?.Invoke();
                        ActivationRequested?.Invoke();
                    }
                }) { IsBackground = true, Name = "activation" }.Start();
                return RunGui(args, paths, settings, setupMode);
            }
            finally { ReleaseMutex(); }
        }

        /// <summary>Kept out of Main and Crash: Mono compiles a whole method at once, and a WPF type there would stop --headless and --selftest from starting, or from reporting a crash, without WPF.</summary>
        private static void ShowMessage(string text, bool error, string caption = "Counter Tactical Strike") {
            MessageBox.Show(text, caption, MessageBoxButton.OK, error ? MessageBoxImage.Error : MessageBoxImage.Information);
        }

        /// <summary>
        /// If the running instance has not created its events yet, for example while it is still in
        /// setup, the failure is only logged and this instance still exits with 0.
        /// </summary>
        private static void SignalEvent(string name) {
            try { using (EventWaitHandle h = EventWaitHandle.OpenExisting(name)) h.Set(); }
            catch (Exception e) when (e is WaitHandleCannotBeOpenedException || e is UnauthorizedAccessException || e is IOException) { Log.Warn("could not signal the running instance (" + name + ")", e); }
        }

        /// <summary>Profile override > registered path > default install dir — NEVER the folder the launcher itself runs from.</summary>
        private static string ResolveInstallRoot(LaunchArgs args) {
            // An explicit override wins over everything, including the portable flag.
            if (args.Options.InstallRootOverride != null) return args.Options.InstallRootOverride;
            if (args.Options.Portable) return Path.GetDirectoryName(AppInfo.CurrentExePath);
            string reg = Installer.ReadRegisteredInstallDir();
            // An invalid registered path is logged and falls through to the default root.
            if (reg != null) { try { return Path.GetFullPath(reg); } catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException) { Log.Error("registered InstallDir '" + reg + "' is invalid; using the default", e); } }
            return LauncherPaths.DefaultInstallRoot;
        }

        internal static void ApplyGameDir(LauncherPaths paths, Settings settings, bool setupMode) {
            // A blank or whitespace gameDir in settings means the default game folder.
            string raw = string.IsNullOrWhiteSpace(settings.GameDir) ? paths.DefaultGameDir : settings.GameDir;
            // The folder rules are checked on the raw value; a failure is recorded but does not
            // stop the path from being resolved and used.
            LauncherException rule = Installer.CheckGameDirRules(raw, paths.InstallRoot);
            string resolved;
            // Example: " D:\Games\X\ " becomes "D:\Games\X"; a value that is not a path at all
            // falls back to the default game folder.
            try { resolved = Path.GetFullPath(raw.Trim()).TrimEnd('\\'); }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException) { Log.Error("launcher.json gameDir '" + raw + "' is not a path", e); resolved = paths.DefaultGameDir; }
            paths.GameDir = resolved;
            paths.GameDirError = setupMode ? null : rule;        // the setup wizard shows the rule and proposes another
            if (rule != null) Log.Error("game dir '" + raw + "' fails the folder rules" + (setupMode ? " (setup: the wizard proposes another)" : "") + ": " + rule.Message, null);
        }

        /// <summary>The setup exe runs from wherever the user unpacked it: when a launcher is already installed, it upgrades that copy if it is older and restarts into it.</summary>
        private static bool TryHandOffToInstalled(LauncherPaths paths, LaunchArgs args) {
            // A hand-off needs both the installed exe and its settings file; if either is missing,
            // the setup wizard runs instead.
            if (!File.Exists(paths.LauncherExe) || !File.Exists(paths.SettingsFile)) return false;
            string version;
            // A missing ProductVersion counts as "0.0.0", so any readable setup version compares
            // as newer and triggers an upgrade.
            try { version = FileVersionInfo.GetVersionInfo(paths.LauncherExe).ProductVersion ?? "0.0.0"; }
            catch (Exception e) when (e is IOException || e is FileNotFoundException) { Log.Warn("cannot read the installed launcher version", e); version = "0.0.0"; }
            try {
                // Example: setup 1.2.0 against installed 1.1.9 gives a positive result, so the
                // files and registry are rewritten first; an equal or newer installed copy is
                // started as it is.
                if (AppInfo.CompareVersions(AppInfo.Version, version) > 0) {
                    Log.Info("setup " + AppInfo.Version + " is newer than the installed launcher " + version + "; upgrading it");
                    Installer.CopySelf(paths);
                    Installer.WriteRegistry(paths);
                } else {
                    Log.Info("launcher " + version + " already installed; handing off to " + paths.LauncherExe);
                }
                // The installed copy gets the same raw arguments, plus --wait-for-mutex added by
                // RestartInto.
                RestartInto(paths.LauncherExe, args.Raw);
                return true;
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is LauncherException || e is Win32Exception) {
                Log.Error("hand-off to the installed launcher failed; showing the installer", e);
                return false;
            }
        }

        // -------------------------------------------------------------------------------- gui

        private static int RunGui(LaunchArgs args, LauncherPaths paths, Settings settings, bool setupMode) {
            // The process ends when the main window closes, even if other windows are still open.
            Application app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // The theme is merged before any window is built so its styles resolve when the
            // windows load.
            app.Resources.MergedDictionaries.Add((ResourceDictionary)Application.LoadComponent(new Uri("/SolvaTro;component/UI/Theme.xaml", UriKind.Relative)));
            // A UI-thread exception is reported once, marked handled and ends the app, so app.Run
            // returns 1.
            app.DispatcherUnhandledException += (s, e) => { Crash(e.Exception, "Dispatcher"); e.Handled = true; app.Shutdown(1); };

            // An uninstall never builds the main window or starts the activation listener's
            // consumers.
            if (args.Uninstall) return RunUninstallOnly(app, args, paths, settings);

            UI.MainViewModel vm = new UI.MainViewModel(args, paths, settings, setupMode, false);
            UI.MainWindow win = new UI.MainWindow { DataContext = vm };
            // BeginInvoke is needed because these events fire on the activation thread.
            ActivationRequested += () => app.Dispatcher.BeginInvoke(new Action(win.BringToFront));
            // --update while the window is alive: refresh the state AND update if there is something newer — a second signal does not run a second instance, so the main window has to follow it
            UpdateRequested += () => app.Dispatcher.BeginInvoke(new Action(vm.OnExternalUpdateRequest));
            return app.Run(win);
        }

        private static int RunUninstallOnly(Application app, LaunchArgs args, LauncherPaths paths, Settings settings) {
            // Any answer other than Yes returns 0 without touching any files.
            if (MessageBox.Show(L.S("confirm_uninstall"), L.S("confirm_uninstall_title"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return 0;
            using (LauncherEngine engine = new LauncherEngine(args.Options, paths, settings)) {
                try {
                    // The engine reports whether the running exe must go too; that deletion is
                    // scheduled only after the success dialog.
                    bool deleteOwnExe = engine.Uninstall();
                    MessageBox.Show(L.S("uninstall_done"), "Counter Tactical Strike", MessageBoxButton.OK, MessageBoxImage.Information);
                    if (deleteOwnExe) Installer.ScheduleSelfDelete(AppInfo.CurrentExePath, paths.InstallRoot);
                    return 0;
                } catch (Exception e) {
                    // Any exception is turned into a LauncherException for its user-facing text,
                    // while the original exception goes to the log.
                    LauncherException le = LauncherException.From(e);
                    Log.Error("uninstall failed", e);
                    MessageBox.Show(le.UserMessage, "Counter Tactical Strike", MessageBoxButton.OK, MessageBoxImage.Error);
                    return 1;
                }
            }
        }

        // -------------------------------------------------------------------------------- mutex

        private static bool AcquireMutex(string name, int waitMs) {
            // Created without initial ownership; WaitOne with 0 ms only tests whether the mutex is
            // free.
            _mutex = new Mutex(false, name);
            try { _mutexOwned = _mutex.WaitOne(waitMs); }
            catch (AbandonedMutexException) { Log.Warn("single-instance mutex was abandoned by a crashed instance; taking it over", null); _mutexOwned = true; }
            return _mutexOwned;
        }

        /// <summary>
        /// Can be called more than once: after the first call _mutex is null and later calls return
        /// at once. Both Main's finally and RestartInto call it.
        /// </summary>
        internal static void ReleaseMutex() {
            if (_mutex == null) return;
            // Mutex.ReleaseMutex throws ApplicationException when the calling thread does not own
            // the mutex; that is logged and the handle is still disposed.
            try { if (_mutexOwned) _mutex.ReleaseMutex(); }
            catch (ApplicationException e) { Log.Warn("mutex release failed", e); }
            _mutexOwned = false;
            _mutex.Dispose();
            _mutex = null;
        }

        // -------------------------------------------------------------------------------- restart (self-update / hand-off)

        internal static void RestartInto(string exe, IEnumerable<string> args) {
            // Example: ["--update", "--wait-for-mutex"] becomes ["--update", "--wait-for-mutex"]
            // with exactly one copy of the flag, and ["--update"] gains it.
            List<string> list = args.Where(a => a != "--wait-for-mutex").ToList();    // the new copy always gets the post-update grace, whatever the old one was told
            list.Add("--wait-for-mutex");
            ReleaseMutex();   // so the new copy can take the single-instance mutex
            // The working directory is the exe's own folder, not the caller's.
            ProcessStartInfo psi = new ProcessStartInfo(exe, LaunchArgs.Join(list)) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            Log.Info("restart: \"" + exe + "\" " + psi.Arguments);
            // Only the process handle is released; the new process is not awaited, and the caller
            // is expected to exit.
            Process.Start(psi)?.Dispose();
        }

        /// <summary>
        /// 16 hex characters are the first 8 bytes of the digest.
        /// </summary>
        private static string ShortHash(string s) { using (SHA256 h = SHA256.Create()) return FileUtil.Hex(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Substring(0, 16); }

        private static void Crash(Exception e, string source) {
            if (Interlocked.Exchange(ref _crashing, 1) == 1) return;
            Log.Error("UNHANDLED (" + source + ")", e);
            // In headless mode the crash becomes one machine-readable line and no dialog is
            // attempted.
            if (_headless) { Headless.Out("ERROR INTERNAL " + (e?.GetType().Name ?? "?") + ": " + (e?.Message ?? "?")); return; }
            // If the dialog itself fails, for example when WPF cannot load, that is only logged so
            // the crash handler never throws.
            try { ShowMessage(L.F("crash_text", Log.FilePath ?? "launcher.log"), true, L.S("crash_title")); }
            catch (Exception dialogError) { Log.Error("could not show the crash dialog", dialogError); }
        }
    }
}
