using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace SolvaTro.Core
{
    /// <summary>
    /// Standalone install: game folder rules, the launcher copy in the install root, HKCU registry
    /// values, the Add/Remove Programs entry, shortcuts and the exe's own removal after uninstall.
    /// Portable runs use none of this except the folder rules.
    /// </summary>
    public static class Installer
    {
        /// <summary>
        /// MAX_GAME_DIR: the longest game folder. With '\' and a 160-char manifest path
        /// (PathSafety.MaxRelPath) it still fits MAX_PATH (259).
        /// </summary>
        public const int MaxGameDir = 98;

        /// <summary>HKCU: InstallDir and GameDir of the standalone install.</summary>
        private const string AppKey = @"Software\BriroVex\SolvaTro";
        private const string VendorKey = @"Software\BriroVex";
        /// <summary>HKCU: the Add/Remove Programs entry.</summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SolvaTro";
        private const string DisplayName = "Counter Tactical Strike";

        // ---- game folder rules ----

        /// <summary>
        /// The folder rules on the text alone (nothing is touched on disk): an InvalidGameDir
        /// error naming the broken rule, or null. A drive path ("C:\...") gets the same answers
        /// on every OS; on a non-Windows OS a path starting with '/' is a full path too.
        /// </summary>
        public static LauncherException CheckGameDirRules(string raw, string installRoot)
        {
            if (string.IsNullOrWhiteSpace(raw)) return Invalid("game dir is empty", L.S("gd_empty"));
            string p = raw.Trim();
            if (!IsRootedText(p)) return Invalid("game dir '" + p + "' is not a full path", L.S("gd_invalid"));
            if (p.StartsWith(@"\\", StringComparison.Ordinal) || p.StartsWith("//", StringComparison.Ordinal))
                return Invalid("game dir '" + p + "' is a network path", L.S("gd_network"));
            // The drive's ':' is the only one allowed.
            for (int i = IsDriveText(p) ? 2 : 0; i < p.Length; i++)
                if (p[i] < 0x20 || "<>:\"|?*".IndexOf(p[i]) >= 0)
                    return Invalid("game dir '" + p + "' has an invalid character", L.S("gd_invalid"));
            string full;
            try { full = PathSafety.NormalizeDir(p).TrimEnd('\\'); }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            { return Invalid("game dir '" + p + "' is not a valid path: " + e.Message, L.S("gd_invalid")); }

            if (IsDriveText(full))
            {
                string[] segs = full.Split('\\');
                string top = segs.Length > 1 ? segs[1] : "";
                if (top.Equals("Windows", StringComparison.OrdinalIgnoreCase)
                    || top.StartsWith("Program Files", StringComparison.OrdinalIgnoreCase))
                    return Invalid("game dir '" + full + "' is a protected system folder", L.S("gd_protected"));
            }
            string state = Path.Combine(installRoot, "state");
            string logs = Path.Combine(installRoot, "logs");
            if (PathSafety.SamePath(full, installRoot)
                || PathSafety.SamePath(full, state) || PathSafety.IsStrictlyUnder(full, state)
                || PathSafety.SamePath(full, logs) || PathSafety.IsStrictlyUnder(full, logs))
                return Invalid("game dir '" + full + "' is the launcher's own folder", L.S("gd_launcher_dir"));
            if (full.Length > MaxGameDir)
                return Invalid("game dir '" + full + "' is " + full.Length + " chars (max " + MaxGameDir + ")",
                    L.F("gd_too_long", MaxGameDir, ShortGameDirProposal));
            return null;
        }

        /// <summary>The rules, then the folder is created and a probe file written and removed.</summary>
        public static void ValidateGameDir(string dir, string installRoot)
        {
            var rule = CheckGameDirRules(dir, installRoot);
            if (rule != null) throw rule;
            // A leftover probe has the .welvanix-tmp suffix, so the next start sweeps it.
            string probe = Path.Combine(dir, "write-probe.welvanix-tmp");
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(probe, new byte[] { 0 });
                File.Delete(probe);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                      || e is NotSupportedException || e is ArgumentException)
            {
                throw new LauncherException(ErrorCode.InvalidGameDir, "err_invalid_game_dir",
                    "game dir '" + dir + "' is not writable: " + e.Message, e, L.S("gd_not_writable"));
            }
        }

        /// <summary>A picked folder as a full path without a trailing separator (a drive root keeps its own).</summary>
        public static string NormalizeChosenGameDir(string path)
        {
            string full = Path.GetFullPath(path.Trim());
            string root = Path.GetPathRoot(full) ?? "";
            string t = full.TrimEnd('\\', '/');
            return t.Length < root.Length ? root : t;
        }

        /// <summary>A short folder on the system drive, offered when the default is too long.</summary>
        public static string ShortGameDirProposal
        {
            get
            {
                string drive = Environment.GetEnvironmentVariable("SystemDrive");
                if (string.IsNullOrEmpty(drive)) drive = "C:";
                return drive.TrimEnd('\\') + @"\Games\CounterTacticalStrike";
            }
        }

        /// <summary>Inside a OneDrive folder: files may be cloud-only placeholders or synced away.</summary>
        public static bool IsUnderOneDrive(string path)
        {
            foreach (var v in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
            {
                string od = Environment.GetEnvironmentVariable(v);
                if (!string.IsNullOrEmpty(od) && (PathSafety.SamePath(path, od) || PathSafety.IsStrictlyUnder(path, od)))
                    return true;
            }
            return false;
        }

        private static LauncherException Invalid(string detail, string reason)
        {
            return new LauncherException(ErrorCode.InvalidGameDir, "err_invalid_game_dir", detail, null, reason);
        }

        /// <summary>"X:\" or "X:/" with an ASCII drive letter.</summary>
        private static bool IsDriveText(string p)
        {
            return p.Length >= 3 && ((p[0] >= 'A' && p[0] <= 'Z') || (p[0] >= 'a' && p[0] <= 'z'))
                   && p[1] == ':' && (p[2] == '\\' || p[2] == '/');
        }

        private static bool IsRootedText(string p)
        {
            if (IsDriveText(p)) return true;
            if (p.StartsWith(@"\\", StringComparison.Ordinal) || p.StartsWith("//", StringComparison.Ordinal)) return true;
            return Environment.OSVersion.Platform != PlatformID.Win32NT && p[0] == '/';
        }

        // ---- registry ----

        public static string ReadRegisteredInstallDir() { return ReadAppValue("InstallDir"); }
        public static string ReadRegisteredGameDir() { return ReadAppValue("GameDir"); }

        private static string ReadAppValue(string name)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(AppKey))
                {
                    var s = k?.GetValue(name) as string;
                    return string.IsNullOrWhiteSpace(s) ? null : s;
                }
            }
            catch (Exception e) when (e is SecurityException || e is IOException || e is UnauthorizedAccessException)
            {
                Log.Warn("could not read HKCU\\" + AppKey + "\\" + name, e);
                return null;
            }
        }

        public static void WriteRegistry(LauncherPaths paths)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(AppKey))
                {
                    k.SetValue("InstallDir", paths.InstallRoot);
                    k.SetValue("GameDir", paths.GameDir);
                }
                Log.Info("registry: InstallDir=" + paths.InstallRoot + " GameDir=" + paths.GameDir);
            }
            catch (Exception e) when (e is SecurityException || e is IOException || e is UnauthorizedAccessException)
            { Log.Error("could not write HKCU\\" + AppKey, e); }
        }

        /// <summary>Our key, the uninstall entry, and the vendor key when nothing else is left in it.</summary>
        public static void RemoveRegistry()
        {
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(AppKey, false);
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
                using (var v = Registry.CurrentUser.OpenSubKey(VendorKey))
                {
                    if (v != null && v.SubKeyCount == 0 && v.ValueCount == 0)
                        Registry.CurrentUser.DeleteSubKey(VendorKey, false);
                }
                Log.Info("registry: removed HKCU\\" + AppKey + " and the uninstall entry");
            }
            catch (Exception e) when (e is SecurityException || e is IOException || e is UnauthorizedAccessException)
            { Log.Error("could not remove the registry keys", e); }
        }

        /// <param name="version">the game version shown in Add/Remove Programs; null leaves it unset</param>
        public static void WriteUninstallEntry(LauncherPaths paths, string version, long launcherSize)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    k.SetValue("DisplayName", DisplayName);
                    if (version != null) k.SetValue("DisplayVersion", version);
                    k.SetValue("InstallLocation", paths.InstallRoot);
                    k.SetValue("DisplayIcon", paths.LauncherExe);
                    k.SetValue("UninstallString", "\"" + paths.LauncherExe + "\" --uninstall");
                    k.SetValue("EstimatedSize", Kilobytes(launcherSize), RegistryValueKind.DWord);
                }
                Log.Info("registry: uninstall entry written");
            }
            catch (Exception e) when (e is SecurityException || e is IOException || e is UnauthorizedAccessException)
            { Log.Error("could not write the uninstall entry", e); }
        }

        /// <summary>After an update: the entry's version and size (game + launcher); no entry, nothing to do.</summary>
        public static void RefreshAfterUpdate(LauncherPaths paths, string version, long totalSize)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey, true))
                {
                    if (k == null) return;
                    long launcher = File.Exists(paths.LauncherExe) ? new FileInfo(paths.LauncherExe).Length : 0;
                    k.SetValue("DisplayVersion", version);
                    k.SetValue("EstimatedSize", Kilobytes(totalSize + launcher), RegistryValueKind.DWord);
                }
            }
            catch (Exception e) when (e is SecurityException || e is IOException || e is UnauthorizedAccessException)
            { Log.Error("could not refresh the uninstall entry", e); }
        }

        /// <summary>EstimatedSize is a DWORD of kilobytes.</summary>
        private static int Kilobytes(long bytes)
        {
            return (int)Math.Min(int.MaxValue, (bytes + 1023) / 1024);
        }

        // ---- files ----

        /// <summary>
        /// Copy the running exe to paths.LauncherExe through LauncherExe + ".new" (a leftover is
        /// swept at the next start). Nothing to do when already running from there.
        /// </summary>
        public static void CopySelf(LauncherPaths paths)
        {
            string src = AppInfo.CurrentExePath;
            string dest = paths.LauncherExe;
            if (PathSafety.SamePath(src, dest))
            {
                Log.Info("already running from " + dest + "; no copy needed");
                return;
            }
            Directory.CreateDirectory(paths.InstallRoot);
            string tmp = dest + ".new";
            File.Copy(src, tmp, true);
            FileUtil.MoveReplaceRetry(tmp, dest);
            Log.Info("launcher copied: " + src + " -> " + dest);
        }

        /// <summary>Start-menu shortcut, plus one on the desktop when asked; failures are logged only.</summary>
        public static void CreateShortcuts(LauncherPaths paths, bool desktop)
        {
            if (IsMono())
            {
                Log.Info("shortcuts skipped: no Windows shell under Mono");
                return;
            }
            try
            {
                var type = Type.GetTypeFromProgID("WScript.Shell");
                if (type == null)
                {
                    Log.Warn("shortcuts skipped: WScript.Shell is not available");
                    return;
                }
                object shell = Activator.CreateInstance(type);
                try
                {
                    foreach (var lnk in ShortcutFiles(desktop))
                        CreateShortcut(type, shell, lnk, paths);
                }
                finally { Marshal.FinalReleaseComObject(shell); }
            }
            catch (Exception e) when (e is COMException || e is TargetInvocationException || e is IOException
                                      || e is UnauthorizedAccessException)
            { Log.Error("could not create the shortcuts", e); }
        }

        private static void CreateShortcut(Type shellType, object shell, string lnk, LauncherPaths paths)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            object sc = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            try
            {
                var t = sc.GetType();
                t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { paths.LauncherExe });
                t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { paths.InstallRoot });
                t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { paths.LauncherExe + ",0" });
                t.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { DisplayName });
                t.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            }
            finally { Marshal.FinalReleaseComObject(sc); }
            Log.Info("shortcut created: " + lnk);
        }

        public static void RemoveShortcuts()
        {
            if (IsMono())
            {
                Log.Info("shortcut removal skipped: no Windows shell under Mono");
                return;
            }
            foreach (var lnk in ShortcutFiles(true))
            {
                try
                {
                    if (!File.Exists(lnk)) continue;
                    FileUtil.DeleteFileRetry(lnk);
                    Log.Info("shortcut removed: " + lnk);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                { Log.Warn("could not remove " + lnk, e); }
            }
        }

        /// <summary>Start menu (Programs) first, then the desktop; a folder Windows does not report is skipped.</summary>
        private static string[] ShortcutFiles(bool desktop)
        {
            var dirs = desktop
                ? new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory }
                : new[] { Environment.SpecialFolder.Programs };
            var files = new System.Collections.Generic.List<string>();
            foreach (var d in dirs)
            {
                string dir = Environment.GetFolderPath(d);
                if (!string.IsNullOrEmpty(dir)) files.Add(Path.Combine(dir, DisplayName + ".lnk"));
            }
            return files.ToArray();
        }

        /// <summary>
        /// After an uninstall the running exe cannot delete itself: a hidden cmd.exe waits a few
        /// seconds for this process to exit, deletes the exe, then the install root if empty.
        /// </summary>
        public static void ScheduleSelfDelete(string exePath, string installRoot)
        {
            if (IsMono())
            {
                Log.Info("self-delete skipped: no cmd.exe under Mono; " + exePath + " stays");
                return;
            }
            // ping is the wait: "timeout" refuses to run without a console input.
            string args = "/c ping -n 4 127.0.0.1 >nul & del /f /q \"" + exePath + "\" & rmdir \"" + installRoot + "\"";
            try
            {
                var psi = new ProcessStartInfo("cmd.exe", args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    // Not the install root: a shell sitting in it would keep it from being removed.
                    WorkingDirectory = Path.GetTempPath(),
                };
                Process.Start(psi)?.Dispose();
                Log.Info("self-delete scheduled: cmd.exe " + args);
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException)
            { Log.Error("could not schedule the self-delete of " + exePath, e); }
        }

        /// <summary>Mono has no COM and no cmd.exe.</summary>
        private static bool IsMono()
        {
            return Type.GetType("Mono.Runtime") != null;
        }
    }
}
