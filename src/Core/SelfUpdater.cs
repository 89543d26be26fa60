using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaTro.Core
{
    /// <summary>
    /// The launcher replacing itself: download the signed channel's launcher build into
    /// staging/launcher, then swap it in as SolvaTro.exe; the old exe is renamed (a running exe
    /// can be renamed, not deleted) and removed by a later start.
    /// </summary>
    public static class SelfUpdater
    {
        public enum Need
        {
            None,
            /// <summary>A newer launcher is offered; this one still works.</summary>
            Optional,
            /// <summary>This launcher is below the channel's minVersion.</summary>
            Mandatory,
        }

        public static Need Evaluate(LauncherInfo li)
        {
            if (li == null) return Need.None;
            if (AppInfo.CompareVersions(AppInfo.Version, li.MinVersion) < 0) return Need.Mandatory;
            if (AppInfo.CompareVersions(li.Version, AppInfo.Version) > 0) return Need.Optional;
            return Need.None;
        }

        /// <summary>Only a newer build is worth a download and a restart.</summary>
        public static bool OfferIsNewer(LauncherInfo li)
        {
            return li != null && AppInfo.CompareVersions(li.Version, AppInfo.Version) > 0;
        }

        /// <summary>Only the installed copy replaces itself; a setup or portable exe elsewhere does not.</summary>
        public static bool CanSelfUpdate(LauncherPaths paths)
        {
            return PathSafety.SamePath(AppInfo.CurrentExePath, paths.LauncherExe);
        }

        /// <summary>
        /// Delete SolvaTro.old*.exe left by an earlier swap. With retry it keeps trying for a few
        /// seconds, because the old process may still be exiting.
        /// </summary>
        public static void CleanupOldExe(LauncherPaths paths, bool retry)
        {
            string[] olds;
            try
            {
                if (!Directory.Exists(paths.InstallRoot)) return;
                olds = Directory.GetFiles(paths.InstallRoot, "SolvaTro.old*.exe");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Warn("cannot list " + paths.InstallRoot + " for old launcher files", e);
                return;
            }
            foreach (var f in olds)
            {
                var deadline = DateTime.UtcNow + (retry ? TimeSpan.FromSeconds(5) : TimeSpan.Zero);
                while (true)
                {
                    try
                    {
                        File.Delete(f);
                        Log.Info("removed the old launcher " + f);
                        break;
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        if (DateTime.UtcNow >= deadline)
                        {
                            Log.Warn("old launcher " + f + " still in use; removed on a later start", e);
                            break;
                        }
                        Thread.Sleep(250);
                    }
                }
            }
        }

        /// <summary>Fetch li.Path (raw) into staging/launcher/SolvaTro-&lt;version&gt;.exe, size and sha256 checked.</summary>
        /// <returns>the downloaded exe</returns>
        public static async Task<string> DownloadAsync(MirrorClient client, LauncherInfo li, LauncherPaths paths,
            CancellationToken ct, Action<TransferProgress> progress)
        {
            string dest = Path.Combine(paths.StagingLauncherDir, "SolvaTro-" + li.Version + ".exe");
            long done = 0;
            var meter = new SpeedMeter();
            var last = DateTime.MinValue;
            void Report(bool force)
            {
                if (!force && (DateTime.UtcNow - last).TotalMilliseconds < 200) return;
                last = DateTime.UtcNow;
                var bps = meter.Sample(done);
                progress?.Invoke(new TransferProgress { Phase = ProgressPhase.SelfUpdate,
                    Done = done, Total = li.Size, BytesPerSecond = bps,
                    Eta = SpeedMeter.Eta(li.Size - done, bps), ItemsDone = force ? 1 : 0, ItemsTotal = 1 });
            }

            Log.Info("downloading launcher " + li.Version + " (" + li.Path + ", " + li.Size + " bytes)");
            try
            {
                Directory.CreateDirectory(paths.StagingLauncherDir);
                await Downloader.FetchAsync(client, li.Path, "raw", li.Size, li.Sha256, dest, ct,
                    n => { done += n; Report(false); },
                    ErrorCode.SelfUpdateFailed, "err_self_update_failed").ConfigureAwait(false);
            }
            catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && !FileUtil.IsDiskFull(e))
            {
                throw new LauncherException(ErrorCode.SelfUpdateFailed, "err_self_update_failed",
                    "launcher download failed: " + e.Message, e);
            }
            Report(true);
            Log.Info("launcher " + li.Version + " downloaded to " + dest);
            return dest;
        }

        /// <summary>SolvaTro.exe -> SolvaTro.old.exe, newExe -> SolvaTro.exe; the old exe is put
        /// back when the second move fails.</summary>
        public static void Swap(LauncherPaths paths, string newExe)
        {
            string exe = paths.LauncherExe;
            string old = paths.LauncherOldExe;
            try
            {
                // An old exe still held by an exiting process keeps its name; this swap's old exe
                // takes a unique one (CleanupOldExe removes SolvaTro.old*.exe).
                try { if (File.Exists(old)) File.Delete(old); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Log.Warn("could not remove " + old, e);
                    old = Path.Combine(paths.InstallRoot,
                        "SolvaTro.old-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + ".exe");
                }
                File.Move(exe, old);
                try
                {
                    File.Move(newExe, exe);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // Never leave the install without a launcher exe.
                    try { File.Move(old, exe); }
                    catch (Exception back) when (back is IOException || back is UnauthorizedAccessException)
                    { Log.Error("could not put the old launcher back from " + old, back); }
                    throw;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new LauncherException(ErrorCode.SelfUpdateFailed, "err_self_update_failed",
                    "launcher swap failed: " + e.Message, e);
            }
            Log.Info("launcher swapped: " + newExe + " -> " + exe + " (old one kept as " + old + ")");
        }
    }
}
