using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace SolvaTro.Core
{
    /// <summary>
    /// Finding and starting the game. "Running" means any process whose main module file lies in
    /// the game folder, whatever its name.
    /// </summary>
    public static class GameProcess
    {
        /// <param name="who">name, pid and file of the first such process, for the log and messages</param>
        public static bool IsAnyRunningFrom(string gameDir, out string who)
        {
            who = null;
            var procs = Process.GetProcesses();
            try
            {
                foreach (var p in procs)
                {
                    string file;
                    try
                    {
                        file = p.MainModule?.FileName;
                    }
                    // System processes, other users' processes and exited ones cannot be inspected;
                    // they are not ours.
                    catch (Exception e) when (e is Win32Exception || e is InvalidOperationException
                                              || e is NotSupportedException || e is UnauthorizedAccessException)
                    {
                        continue;
                    }
                    if (string.IsNullOrEmpty(file) || !Path.IsPathRooted(file)) continue;
                    if (PathSafety.IsStrictlyUnder(file, gameDir))
                    {
                        who = p.ProcessName + " (pid " + p.Id + ", " + file + ")";
                        return true;
                    }
                }
                return false;
            }
            finally
            {
                foreach (var p in procs) p.Dispose();
            }
        }

        /// <summary>
        /// Start the game exe (resolved under gameDir) with gameDir as its working folder. The game
        /// is told where the launcher is and which channel it came from:
        /// --launcher "&lt;launcher exe&gt;" --channel &lt;channel&gt;.
        /// </summary>
        public static Process Start(string gameDir, string exeRel, string launcherExePath, string channel)
        {
            string exe = PathSafety.ResolveUnder(gameDir, exeRel);
            if (!File.Exists(exe))
                throw new LauncherException(ErrorCode.NotInstalled, "err_game_exe_missing", "game exe missing: " + exe);
            // The launcher path cannot contain '"' on Windows and a channel name is [a-z0-9_-], so
            // plain quoting is enough.
            string args = "--launcher \"" + launcherExePath + "\" --channel " + channel;
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                WorkingDirectory = gameDir,
            };
            Log.Info("starting the game: \"" + exe + "\" " + args);
            try
            {
                var proc = Process.Start(psi);
                Log.Info("game started, pid " + proc.Id);
                return proc;
            }
            catch (Win32Exception e)
            {
                throw new LauncherException(ErrorCode.Io, "err_launch_failed", "could not start " + exe + ": " + e.Message,
                    e, e.Message);
            }
        }
    }
}
