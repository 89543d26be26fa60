using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SolvaTro.Core
{
    /// <summary>
    /// Puts a fully staged plan into the game folder. apply.pending is written first and removed
    /// last, so an interrupted apply is found at the next start and repaired.
    /// </summary>
    public static class Applier
    {
        public static InstalledState Apply(UpdatePlan plan, LauncherPaths paths, Action<TransferProgress> progress)
        {
            string gameDir = paths.GameDir;
            InstallStore.SavePending(paths, new PendingApply
            {
                Channel = plan.Channel, ManifestSha256 = plan.ManifestSha256, Manifest = plan.Manifest,
            });
            Directory.CreateDirectory(gameDir);
            var guard = new PathSafety.ReparseGuard(gameDir);

            long total = plan.Changed.Sum(f => f.Size);
            long done = 0;
            int items = 0;
            var meter = new SpeedMeter();
            var last = DateTime.MinValue;
            void Report(bool force)
            {
                if (!force && (DateTime.UtcNow - last).TotalMilliseconds < 200) return;
                last = DateTime.UtcNow;
                var bps = meter.Sample(done);
                progress?.Invoke(new TransferProgress { Phase = ProgressPhase.Applying,
                    Done = done, Total = total, BytesPerSecond = bps,
                    Eta = SpeedMeter.Eta(total - done, bps), ItemsDone = items, ItemsTotal = plan.Changed.Count });
            }

            // Deletions first: a path may turn from a file into a folder, or back.
            int deleted = 0;
            foreach (string rel in plan.Deletions)
            {
                string p = PathSafety.ResolveUnder(gameDir, rel);
                guard.CheckParents(p);
                if (PathSafety.IsLink(p))
                {
                    // The link itself goes, never what it points to. Directory.Delete without
                    // recursion removes a folder link as a link.
                    if (Directory.Exists(p)) Directory.Delete(p, false);
                    else File.Delete(p);
                    Log.Info("apply: removed the link " + p);
                }
                else if (File.Exists(p))
                {
                    FileUtil.DeleteFileRetry(p);
                }
                else continue;
                deleted++;
                FileUtil.RemoveEmptyDirsUpTo(Path.GetDirectoryName(p), gameDir);
            }

            foreach (var f in plan.Changed)
            {
                string dest = PathSafety.ResolveUnder(gameDir, f.Path);
                // Checked before the folders are created, so nothing is ever created through a link.
                guard.CheckParents(dest);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Staged objects are copied, not moved: two paths may share one object.
                CopyInto(paths.StagedObject(f.Sha256), dest, n => { done += n; Report(false); });
                items++;
            }
            Report(true);

            var m = plan.Manifest;
            var state = new InstalledState
            {
                Channel = plan.Channel, ManifestSha256 = plan.ManifestSha256,
                Version = m.Version, Build = m.Build, Exe = m.Exe,
                InstalledAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                GameDir = gameDir,
            };
            foreach (var f in m.Files)
            {
                // The mtime as it is on disk now: the next normal update keeps a file only while
                // this exact tick count still matches.
                var fi = new FileInfo(PathSafety.ResolveUnder(gameDir, f.Path));
                state.Files.Add(new InstalledFile { File = f, MtimeTicks = fi.LastWriteTimeUtc.Ticks });
            }
            InstallStore.SaveInstalled(paths, state);

            foreach (var sha in plan.Objects.Keys)
                FileUtil.DeleteFileRetry(paths.StagedObject(sha));
            InstallStore.DeletePending(paths);
            Log.Info("apply: " + plan.Changed.Count + " file(s) written, " + deleted + " deleted, now "
                     + m.Version + "-" + m.Build);
            return state;
        }

        /// <summary>Copy through dest + ".welvanix-tmp" and move it over dest.</summary>
        private static void CopyInto(string src, string dest, Action<long> onBytes)
        {
            string tmp = dest + ".welvanix-tmp";
            try
            {
                using (var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
                using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                {
                    var buf = new byte[1024 * 1024];
                    int n;
                    while ((n = input.Read(buf, 0, buf.Length)) > 0)
                    {
                        output.Write(buf, 0, n);
                        onBytes(n);
                    }
                    output.Flush(true);
                }
                FileUtil.MoveReplaceRetry(tmp, dest);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                try { FileUtil.DeleteFileRetry(tmp); }
                catch (Exception de) when (de is IOException || de is UnauthorizedAccessException)
                { Log.Warn("could not delete " + tmp, de); }
                if (FileUtil.IsDiskFull(e)) throw FileUtil.DiskFull("applying the update", e);
                throw;
            }
        }
    }
}
