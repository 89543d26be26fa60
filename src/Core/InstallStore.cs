using System;
using System.IO;

namespace SolvaTro.Core
{
    /// <summary>
    /// The launcher's own state files under state/: installed.json (what is on disk) and the
    /// apply.pending marker (an apply that has started but not finished).
    /// </summary>
    public static class InstallStore
    {
        public enum LoadResult
        {
            /// <summary>No installed.json: nothing installed yet.</summary>
            Missing,
            Ok,
            /// <summary>installed.json exists but cannot be read or does not validate.</summary>
            Corrupt,
        }

        /// <summary>Read installed.json; a Corrupt file gives null and is logged, never thrown.</summary>
        public static LoadResult TryLoadInstalled(LauncherPaths paths, out InstalledState state)
        {
            state = null;
            if (!File.Exists(paths.InstalledJson)) return LoadResult.Missing;
            try
            {
                state = InstalledState.FromJson(Json.ParseObject(File.ReadAllBytes(paths.InstalledJson)));
                return LoadResult.Ok;
            }
            // FromJson validates the file list like a manifest, so a tampered path arrives here as
            // a LauncherException rather than a JsonException.
            catch (Exception e) when (e is JsonException || e is LauncherException || e is IOException
                                      || e is UnauthorizedAccessException)
            {
                Log.Error("installed.json unreadable: " + e.Message + " -> treated as corrupt (repair)", e);
                state = null;
                return LoadResult.Corrupt;
            }
        }

        public static void SaveInstalled(LauncherPaths paths, InstalledState state)
        {
            FileUtil.WriteAtomic(paths.InstalledJson, Json.SerializeUtf8(state.ToJson()));
        }

        /// <summary>The marker's presence alone matters to the caller; its contents may be unreadable.</summary>
        public static bool PendingExists(LauncherPaths paths)
        {
            return File.Exists(paths.ApplyPending);
        }

        /// <summary>The interrupted apply's target, or null when the marker is missing or unreadable.</summary>
        public static PendingApply TryLoadPending(LauncherPaths paths)
        {
            if (!File.Exists(paths.ApplyPending)) return null;
            try
            {
                return PendingApply.FromJson(Json.ParseObject(File.ReadAllBytes(paths.ApplyPending)));
            }
            catch (Exception e) when (e is JsonException || e is LauncherException || e is IOException
                                      || e is UnauthorizedAccessException)
            {
                Log.Warn("apply.pending unreadable: " + e.Message, e);
                return null;
            }
        }

        /// <summary>Written before the first game file changes, so a crash mid-apply is noticed.</summary>
        public static void SavePending(LauncherPaths paths, PendingApply pending)
        {
            FileUtil.WriteAtomic(paths.ApplyPending, Json.SerializeUtf8(pending.ToJson()));
        }

        /// <summary>Removed last, once installed.json describes the new state.</summary>
        public static void DeletePending(LauncherPaths paths)
        {
            FileUtil.DeleteFileRetry(paths.ApplyPending);
        }

        /// <summary>
        /// A name the launcher gives to files in staging/objects: a 64-hex sha256, or the same
        /// with ".part" while it downloads.
        /// </summary>
        public static bool IsStagingObjectName(string name)
        {
            if (name == null) return false;
            if (name.EndsWith(".part", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 5);
            return FileUtil.IsSha256Hex(name);
        }
    }
}
