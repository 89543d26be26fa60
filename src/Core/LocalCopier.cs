/*
 * Tries to fill a staged object from files already on disk instead of downloading it. Each
 * candidate path in the fetch's CopySources is streamed into a .part file while being hashed, and
 * only a copy whose size and SHA-256 both match is moved into place. Progress goes through
 * onBytes, which receives negative counts to undo a failed attempt.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace SolvaTro.Core
{
    /// <summary>
    /// Stages objects by copying local files whose content hashes to the object,
    /// falling back to download when no source matches.
    /// </summary>
    public static class LocalCopier
    {
        /// <summary>
        /// Returns true once one source verifies. Otherwise every source was rejected or failed,
        /// and the fetch is switched to Download before returning false. Cancellation and disk-full
        /// errors stop the loop instead of moving on to the next source.
        /// </summary>
        public static bool TryStage(ObjectFetch o, LauncherPaths paths, CancellationToken ct, Action<long> onBytes)
        {
            Directory.CreateDirectory(paths.StagingObjectsDir);
            string dest = paths.StagedObject(o.Sha);
            // The .part file only becomes dest after verification, so a half-written copy never
            // appears under the object's name.
            string partPath = dest + ".part";
            foreach (var src in o.CopySources)
            {
                ct.ThrowIfCancellationRequested();
                long written = 0;
                try
                {
                    string hex = null;
                    using (var sha = SHA256.Create())
                    using (var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan))
                    using (var output = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                    {
                        // The size check runs after output was opened, so a skipped source still
                        // leaves an empty .part file, which is removed below; hex stays null, so
                        // no hash mismatch is logged.
                        if (input.Length != o.Size)
                        {
                            Log.Warn("copy source " + src + " size " + input.Length + " != " + o.Size + "; skipping");
                        }
                        else
                        {
                            var buf = new byte[64 * 1024];
                            int n;
                            while ((n = input.Read(buf, 0, buf.Length)) > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                sha.TransformBlock(buf, 0, n, null, 0);
                                output.Write(buf, 0, n);
                                written += n;
                                onBytes(n);
                            }
                            // The empty final block completes the hash over all the bytes fed in
                            // by TransformBlock.
                            sha.TransformFinalBlock(buf, 0, 0);
                            output.Flush(true);
                            hex = FileUtil.Hex(sha.Hash);
                        }
                    }
                    if (hex != null)
                    {
                        // written is checked as well as the hash, so a file that changed length
                        // while being read is rejected even though its size matched when it was
                        // opened.
                        if (hex == o.Sha && written == o.Size)
                        {
                            FileUtil.MoveReplaceRetry(partPath, dest);
                            Log.Info("staged " + o.Sha + " by local copy from " + src);
                            return true;
                        }
                        Log.Warn("copy source " + src + " hash " + hex + " != " + o.Sha + "; trying next source");
                    }
                }
                catch (OperationCanceledException) { SafeDelete(partPath); onBytes(-written); throw; }
                catch (IOException ex) when (FileUtil.IsDiskFull(ex)) { SafeDelete(partPath); throw FileUtil.DiskFull("copying into staging", ex); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Log.Warn("local copy from " + src + " failed", ex); }
                // Reached after a rejected source or a logged IO or access failure. Example: a
                // 1000-byte source whose hash differs reports +1000 during the copy and -1000
                // here, netting zero progress.
                SafeDelete(partPath);
                onBytes(-written);   // back out what this attempt counted
            }
            // Changing the fetch tells the caller that this object now needs a download.
            o.Action = ObjectAction.Download;
            Log.Info("no verified local copy for " + o.Sha + "; will download");
            return false;
        }

        /// <summary>
        /// Deletion failures are only logged, so cleanup never replaces the exception or result
        /// already in progress.
        /// </summary>
        private static void SafeDelete(string p)
        {
            try { if (File.Exists(p)) File.Delete(p); } catch (Exception ex) { Log.Warn("could not delete " + p, ex); }
        }
    }
}
