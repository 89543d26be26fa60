using System;
using System.IO;

namespace SolvaTro.Core
{
    /// <summary>
    /// Free-space checks before staging. Staged objects land under the staging folder and are then
    /// copied into the game folder, so both volumes must hold them.
    /// </summary>
    public static class DiskSpace
    {
        /// <summary>Throws DiskSpace (err_disk_space: volume, needed, free) when a volume is too small.</summary>
        public static void Check(long stageBytes, string stagingDir, string gameDir)
        {
            if (stageBytes <= 0) return;
            string stageVol = VolumeOf(stagingDir);
            string gameVol = VolumeOf(gameDir);
            Require(stageVol, stagingDir, stageBytes);
            // One volume holding both is checked once.
            if (!string.Equals(stageVol, gameVol, StringComparison.OrdinalIgnoreCase))
                Require(gameVol, gameDir, stageBytes);
        }

        private static void Require(string volume, string dir, long need)
        {
            long free = FreeBytes(dir);
            Log.Info("disk space on " + volume + ": need " + need + ", free " + free);
            if (free < need)
                throw new LauncherException(ErrorCode.DiskSpace, "err_disk_space",
                    "not enough space on " + volume + " for " + dir + ": need " + need + " bytes, free " + free,
                    null, volume, L.Bytes(need), L.Bytes(free));
        }

        /// <summary>
        /// The volume that holds path: its root ("C:\") on Windows; elsewhere the mount point
        /// that holds it (the longest matching drive root).
        /// </summary>
        public static string VolumeOf(string path)
        {
            return Drive(path).RootDirectory.FullName;
        }

        /// <summary>Bytes free for this user on the volume of path; a folder that does not exist
        /// yet is measured at its nearest existing parent.</summary>
        public static long FreeBytes(string path)
        {
            string dir = Path.GetFullPath(path);
            while (!Directory.Exists(dir))
            {
                string parent = Path.GetDirectoryName(dir);
                if (parent == null) break;
                dir = parent;
            }
            return Drive(dir).AvailableFreeSpace;
        }

        private static DriveInfo Drive(string path)
        {
            string full = Path.GetFullPath(path);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return new DriveInfo(Path.GetPathRoot(full));
            // Mount points nest ("/" and "/home"), so the longest root that holds the path wins.
            DriveInfo best = null;
            foreach (var d in DriveInfo.GetDrives())
            {
                string root = d.RootDirectory.FullName;
                bool holds = root == "/" || PathSafety.SamePath(full, root) || PathSafety.IsStrictlyUnder(full, root);
                if (holds && (best == null || root.Length > best.RootDirectory.FullName.Length)) best = d;
            }
            if (best == null) throw new IOException("no mounted volume holds " + full);
            return best;
        }
    }
}
