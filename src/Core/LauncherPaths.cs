using System;
using System.IO;

namespace SolvaTro.Core
{
    /// <summary>
    /// Every path the launcher touches. All values are absolute.
    /// </summary>
    public sealed class LauncherPaths
    {
        /// <summary>Launcher folder, by default %LOCALAPPDATA%\Programs\CounterTacticalStrike.</summary>
        public string InstallRoot { get; }

        /// <summary>
        /// The path properties are computed on every read from InstallRoot, so they always agree
        /// with it.
        /// </summary>
        public string LauncherExe     { get { return Path.Combine(InstallRoot, "SolvaTro.exe"); } }
        /// <summary>The previous launcher binary after a self-update.</summary>
        public string LauncherOldExe  { get { return Path.Combine(InstallRoot, "SolvaTro.old.exe"); } }
        /// <summary>
        /// Settings live beside the launcher binary, not in the game folder, so they survive a
        /// change of game folder.
        /// </summary>
        public string SettingsFile    { get { return Path.Combine(InstallRoot, "launcher.json"); } }
        public string StateDir        { get { return Path.Combine(InstallRoot, "state"); } }
        public string InstalledJson   { get { return Path.Combine(StateDir, "installed.json"); } }
        /// <summary>
        /// A marker file under state; only its location is defined here.
        /// </summary>
        public string ApplyPending    { get { return Path.Combine(StateDir, "apply.pending"); } }
        public string StagingDir      { get { return Path.Combine(StateDir, "staging"); } }
        /// <summary>
        /// Staged objects are named by their hash (see StagedObject), so equal content maps to one
        /// file.
        /// </summary>
        public string StagingObjectsDir  { get { return Path.Combine(StagingDir, "objects"); } }
        public string StagingLauncherDir { get { return Path.Combine(StagingDir, "launcher"); } }
        public string LogsDir         { get { return Path.Combine(InstallRoot, "logs"); } }
        /// <summary>Default game folder.</summary>
        public string DefaultGameDir  { get { return Path.Combine(InstallRoot, "game"); } }

        /// <summary>The actual game folder for this session: <see cref="DefaultGameDir"/> by default,
        /// or the path that was chosen instead.</summary>
        public string GameDir { get; set; }
        /// <summary>Set when a previously saved game folder is currently unusable.</summary>
        public LauncherException GameDirError { get; set; }

        /// <summary>
        /// installRoot may be relative; it is resolved against the current directory once, here.
        /// </summary>
        public LauncherPaths(string installRoot)
        {
            // A trailing backslash is trimmed so Path.Combine joins and comparisons see one form.
            // For example "C:\Games\" becomes "C:\Games".
            InstallRoot = Path.GetFullPath(installRoot).TrimEnd('\\');
            // The game folder starts as the default and a chosen folder replaces it later through
            // the setter.
            GameDir     = DefaultGameDir;
        }

        /// <summary>%LOCALAPPDATA%\Programs\CounterTacticalStrike.</summary>
        public static string DefaultInstallRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "Programs", "CounterTacticalStrike");

        /// <summary>staging/objects/&lt;sha&gt; — a downloaded, verified pack object.</summary>
        public string StagedObject(string sha) { return Path.Combine(StagingObjectsDir, sha); }
    }
}
