using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SolvaTro.Core
{
    /// <summary>
    /// Append-only launcher log with simple size-based rotation. Nothing secret is ever passed here -
    /// the callers are responsible for that; this class only writes what it is handed. On top of
    /// writing a file it also notifies <see cref="Line"/> so a live consumer (the UI) can react.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// One lock guards _path, _closed, Early and every file write, so lines from several
        /// threads never interleave.
        /// </summary>
        private static readonly object Gate  = new object();
        /// <summary>
        /// Holds lines logged before Init so early startup messages are not lost; it is capped at
        /// 500 entries.
        /// </summary>
        private static readonly List<string> Early = new List<string>();
        private static string _path;
        private static bool   _closed;

        /// <summary>Rotate once the active log exceeds 1 MB and keep 3 files: launcher.log, .1 and .2.</summary>
        private const long MaxBytes = 1048576;
        private const int  Keep     = 3;

        /// <summary>Every line written, for a live consumer (the UI). Kept free of secrets: the
        /// callers only ever pass what they would have written to a file.</summary>
        public static event Action<string> Line;

        public static string FilePath { get { return _path; } }

        /// <summary>
        /// May be called again; each call points the log at the given folder and reopens it after
        /// Close.
        /// </summary>
        public static void Init(string logsDir)
        {
            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(logsDir);
                    _path = Path.Combine(logsDir, "launcher.log");
                    _closed = false;
                    // Buffered lines are flushed in their original order before any new line is
                    // written.
                    foreach (var line in Early) AppendRaw(line);
                    Early.Clear();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("SolvaTro: log init failed: " + e);
                    // When init fails, _path stays null and _closed stays false, so later lines go
                    // to the Early buffer until it is full.
                    _path = null;
                }
            }
        }

        /// <summary>Stop touching the file. Used during a self-update so the old file can be replaced.</summary>
        public static void Close()
        {
            lock (Gate)
            {
                // With _closed set, lines are neither written nor buffered, so nothing holds the
                // file open while it is being replaced.
                _closed = true;
                _path   = null;
            }
        }

        public static void Info(string msg)                      { Write("INFO ", msg, null); }
        public static void Warn(string msg, Exception e = null)  { Write("WARN ", msg, e); }
        public static void Error(string msg, Exception e = null) { Write("ERROR", msg, e); }

        private static void Write(string level, string msg, Exception e)
        {
            var sb = new StringBuilder();
            // Local time with milliseconds and the invariant culture, so the line layout does not
            // depend on the user's regional settings.
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            sb.Append(' ').Append(level).Append(" [")
              .Append(Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture))
              .Append("] ");
            sb.Append(msg);
            if (e != null)
                sb.Append(" | ").Append(e.GetType().FullName).Append(": ").Append(e.Message)
                  .Append(Environment.NewLine).Append(e.StackTrace);

            string line = sb.ToString();
            lock (Gate)
            {
                // This runs under the lock, so a size check and its rotation cannot race with
                // another writer.
                if (_path != null) AppendRaw(line);
                else if (!_closed && Early.Count < 500) Early.Add(line);
            }
            // The listener is invoked outside the lock so a slow UI handler cannot block other
            // threads that are logging. Its exceptions are swallowed so logging never throws.
            try { var h = Line; if (h != null) h(line); }
            catch (Exception le) { System.Diagnostics.Trace.WriteLine("SolvaTro: log listener failed: " + le); }
        }

        private static void AppendRaw(string line)
        {
            if (_path == null) return;
            try
            {
                var fi = new FileInfo(_path);
                // The size is checked before the append, so the active file can go over 1 MB by
                // one line before it rotates.
                if (fi.Exists && fi.Length > MaxBytes) Rotate();
                // UTF-8 without a byte order mark, so appending never puts a mark in the middle of
                // the file.
                File.AppendAllText(_path, line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                // Write failures are dropped silently apart from a trace line; a log problem must
                // not break the caller.
                System.Diagnostics.Trace.WriteLine("SolvaTro: log write failed: " + e.Message);
            }
        }

        /// <summary>
        /// Runs with Keep = 3: delete .2, move .1 to .2, then move the active file to .1. Any
        /// exception reaches the catch in AppendRaw.
        /// </summary>
        private static void Rotate()
        {
            string p = _path;
            string last = p + "." + (Keep - 1).ToString(CultureInfo.InvariantCulture);
            if (File.Exists(last)) File.Delete(last);
            // The loop walks downward so each file moves into a slot that has just been emptied.
            for (int i = Keep - 2; i >= 1; i--)
            {
                string src = p + "." + i.ToString(CultureInfo.InvariantCulture);
                string dst = p + "." + (i + 1).ToString(CultureInfo.InvariantCulture);
                if (File.Exists(src)) File.Move(src, dst);
            }
            File.Move(p, p + ".1");
        }
    }
}
