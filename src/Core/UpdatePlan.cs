/*
 * Decides how to bring the game directory in line with a manifest. UpdatePlanner.Plan sorts each
 * manifest file into Keep or Changed, either by trusting the install journal's size and mtime or,
 * in verify mode, by hashing the file on disk. It collects the disk paths known to hold each
 * content hash, then gives every distinct changed hash one ObjectFetch that reuses a staged
 * object, copies a local file, or downloads. Paths that the journal or a pending previous manifest
 * had but the new manifest lacks become deletions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace SolvaTro.Core
{
    /// <summary>
    /// Reuse means the staged object already exists with the expected size; Copy means some local
    /// file is believed to hold the content; Download is the fallback.
    /// </summary>
    public enum ObjectAction
    {
        Reuse,
        Copy,
        Download,
    }

    /// <summary>
    /// There is one fetch per distinct content hash. Size is the content length checked against
    /// staged and copied files; WireSize is the transfer length in Enc, summed into DownloadBytes.
    /// </summary>
    public sealed class ObjectFetch
    {
        public string Sha = "";
        public long Size;
        public string Enc = "gz";
        public long WireSize;
        /// <summary>
        /// Set by the planner; LocalCopier.TryStage switches a Copy to Download when no source
        /// verifies.
        /// </summary>
        public ObjectAction Action;
        /// <summary>Candidate full paths whose current content has Sha (copy mode only).</summary>
        public List<string> CopySources = new List<string>();
    }

    /// <summary>
    /// Which files stay, which objects are reused, copied or downloaded, and which
    /// paths are deleted.
    ///
    /// Normal mode keeps a file when the journal's sha equals the manifest's and the
    /// disk size and mtime still match the journal; anything else is Changed.
    /// Verify mode re-hashes every file from disk.
    /// </summary>
    public sealed class UpdatePlan
    {
        public Manifest Manifest = new Manifest();
        public string ManifestSha256 = "";
        public string Channel = "";
        /// <summary>
        /// True selects verify mode, which hashes disk files instead of trusting the journal.
        /// </summary>
        public bool FullHash;

        public List<ManifestFile> Keep = new List<ManifestFile>();
        public List<ManifestFile> Changed = new List<ManifestFile>();
        /// <summary>
        /// Keyed by content hash with case-sensitive comparison, so manifest files sharing a hash
        /// share one entry.
        /// </summary>
        public Dictionary<string, ObjectFetch> Objects = new Dictionary<string, ObjectFetch>(StringComparer.Ordinal);
        public List<string> Deletions = new List<string>();

        public int KeepCount => Keep.Count;
        public int ReuseCount => Objects.Values.Count(o => o.Action == ObjectAction.Reuse);
        public int CopyCount => Objects.Values.Count(o => o.Action == ObjectAction.Copy);
        public int DownloadCount => Objects.Values.Count(o => o.Action == ObjectAction.Download);
        /// <summary>
        /// DownloadBytes counts wire bytes, while StageBytes counts the uncompressed bytes of every
        /// object that is not reused. Example: a 10 MB Copy and a 4 MB Download sent as 1.5 MB give
        /// DownloadBytes 1.5 MB and StageBytes 14 MB.
        /// </summary>
        public long DownloadBytes => Objects.Values.Where(o => o.Action == ObjectAction.Download).Sum(o => o.WireSize);
        public long StageBytes => Objects.Values.Where(o => o.Action != ObjectAction.Reuse).Sum(o => o.Size);

        /// <summary>
        /// Objects need not be checked: it is built only from Changed, so it is empty whenever
        /// Changed is.
        /// </summary>
        public bool NothingToDo => Changed.Count == 0 && Deletions.Count == 0;

        public string Summary()
        {
            return "keep=" + KeepCount + " reuse=" + ReuseCount + " copy=" + CopyCount + " download=" + DownloadCount +
                   " bytes=" + DownloadBytes + " delete=" + Deletions.Count + " files=" + Manifest.Files.Count +
                   (FullHash ? " mode=verify" : " mode=update");
        }
    }

    public static class UpdatePlanner
    {
        /// <summary>
        /// installed may be null, in which case no journal file is kept, used as a source or
        /// deleted. pendingPrevious only adds deletion candidates. The plan is logged before it is
        /// returned.
        /// </summary>
        public static UpdatePlan Plan(Manifest manifest, string manifestSha, string channel, InstalledState installed,
            Manifest pendingPrevious, LauncherPaths paths, bool fullHash,
            System.Threading.CancellationToken ct, Action<TransferProgress> progress)
        {
            var plan = new UpdatePlan { Manifest = manifest, ManifestSha256 = manifestSha, Channel = channel, FullHash = fullHash };
            string gameDir = paths.GameDir;

            // Journal lookups ignore case, and a later journal entry with the same path replaces
            // an earlier one.
            var installedByPath = new Dictionary<string, InstalledFile>(StringComparer.OrdinalIgnoreCase);
            if (installed != null)
                foreach (var f in installed.Files) installedByPath[f.File.Path] = f;

            // objectSha -> disk locations believed to hold that object
            var sources = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // Paths hashed in verify mode, so the journal pass does not add them again under a
            // journal hash that may be outdated.
            var hashed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            long hashTotal = 0, hashDone = 0;
            // The hashing total counts only the files that will actually be hashed, those present
            // with the manifest size, so progress can reach its total.
            if (fullHash)
            {
                foreach (var mf in manifest.Files)
                {
                    var fi = new FileInfo(PathSafety.ResolveUnder(gameDir, mf.Path));
                    if (fi.Exists && fi.Length == mf.Size) hashTotal += mf.Size;
                }
            }
            var meter = new SpeedMeter();
            // MinValue makes the first hashing callback report at once; after that, reports are
            // throttled to one per 250 ms.
            var lastReport = DateTime.MinValue;
            int filesHashed = 0;

            void AddSource(string sha, string full)
            {
                if (!sources.TryGetValue(sha, out var set)) sources[sha] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                set.Add(full);
            }

            foreach (var mf in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                string full = PathSafety.ResolveUnder(gameDir, mf.Path);
                var fi = new FileInfo(full);
                bool keep = false;
                if (fullHash)
                {
                    if (fi.Exists && fi.Length == mf.Size)
                    {
                        // Mismatched files are still hashed in full, because their real hash may
                        // match another manifest entry.
                        string sha = FileUtil.Sha256File(full, ct, n =>
                        {
                            hashDone += n;
                            if ((DateTime.UtcNow - lastReport).TotalMilliseconds >= 250)
                            {
                                lastReport = DateTime.UtcNow;
                                double speed = meter.Sample(hashDone);
                                progress?.Invoke(new TransferProgress { Phase = ProgressPhase.Hashing, Done = hashDone, Total = hashTotal,
                                    BytesPerSecond = speed, Eta = SpeedMeter.Eta(hashTotal - hashDone, speed), ItemsDone = filesHashed, ItemsTotal = manifest.Files.Count });
                            }
                        });
                        // Incremented after hashing finishes, so ItemsDone in reports counts
                        // completed files.
                        filesHashed++;
                        hashed.Add(full);
                        // Recorded even on a mismatch, so swapped or moved content can be copied.
                        // Example: if a.dat now holds what the manifest wants in b.dat, b.dat's
                        // object is copied from a.dat.
                        AddSource(sha, full);
                        if (sha == mf.Sha256) keep = true;
                        else Log.Warn("verify: hash mismatch " + mf.Path + " (disk " + sha + ", manifest " + mf.Sha256 + ")");
                    }
                    else Log.Warn("verify: " + mf.Path + (fi.Exists ? " size " + fi.Length + " != " + mf.Size : " missing"));
                }
                else
                {
                    // Normal mode reads no content. The file is kept only when the journal and
                    // manifest hashes agree, the disk, journal and manifest sizes match, and the
                    // exact mtime ticks still match the journal.
                    if (installedByPath.TryGetValue(mf.Path, out var j) && j.File.Sha256 == mf.Sha256 &&
                        fi.Exists && fi.Length == j.File.Size && fi.Length == mf.Size &&
                        fi.LastWriteTimeUtc.Ticks == j.MtimeTicks)
                        keep = true;
                }
                if (keep) plan.Keep.Add(mf);
                else plan.Changed.Add(mf);
            }
            // A final report sets Done to Total, because the throttled callback may have skipped
            // the last bytes.
            if (fullHash)
                progress?.Invoke(new TransferProgress { Phase = ProgressPhase.Hashing, Done = hashTotal, Total = hashTotal, ItemsDone = manifest.Files.Count, ItemsTotal = manifest.Files.Count });

            // journal files not hashed above are copy sources while their size and mtime still match the journal
            if (installed != null)
            {
                // Journal files absent from the new manifest are included too, so a renamed file
                // can serve as a copy source.
                foreach (var f in installed.Files)
                {
                    string full = PathSafety.ResolveUnder(gameDir, f.File.Path);
                    if (hashed.Contains(full)) continue;
                    var fi = new FileInfo(full);
                    if (fi.Exists && fi.Length == f.File.Size && fi.LastWriteTimeUtc.Ticks == f.MtimeTicks)
                        AddSource(f.File.Sha256, full);
                }
            }

            // one fetch per distinct changed object
            foreach (var mf in plan.Changed)
            {
                // The second and later files with the same hash share the first file's fetch.
                if (plan.Objects.ContainsKey(mf.Sha256)) continue;
                var o = new ObjectFetch { Sha = mf.Sha256, Size = mf.Size, Enc = mf.Enc, WireSize = mf.WireSize };
                string staged = paths.StagedObject(mf.Sha256);
                var sfi = new FileInfo(staged);
                // Reuse trusts size alone; the staged content is not re-hashed here.
                if (sfi.Exists && sfi.Length == mf.Size)
                {
                    o.Action = ObjectAction.Reuse;
                }
                else
                {
                    if (sfi.Exists)
                    {
                        Log.Warn("staged object " + mf.Sha256 + " has size " + sfi.Length + " != " + mf.Size + "; discarding");
                        // A staged file of the wrong size is removed, so the object is staged
                        // again by copy or download.
                        FileUtil.DeleteFileRetry(staged);
                    }
                    if (sources.TryGetValue(mf.Sha256, out var src) && src.Count > 0)
                    {
                        o.Action = ObjectAction.Copy;
                        o.CopySources.AddRange(src);
                    }
                    else o.Action = ObjectAction.Download;
                }
                plan.Objects[mf.Sha256] = o;
            }

            // deletions: journal-known or pending-previous paths that this version no longer contains
            var wanted = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            var stale = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (installed != null)
                foreach (var f in installed.Files) if (!wanted.Contains(f.File.Path)) stale.Add(f.File.Path);
            if (pendingPrevious != null)
                foreach (var f in pendingPrevious.Files) if (!wanted.Contains(f.Path)) stale.Add(f.Path);
            // The set removes duplicates between the two sources, and sorting gives a stable
            // deletion order.
            plan.Deletions.AddRange(stale.OrderBy(p => p, StringComparer.OrdinalIgnoreCase));

            Log.Info("plan " + manifest.Version + "-" + manifest.Build + ": " + plan.Summary());
            return plan;
        }
    }
}
