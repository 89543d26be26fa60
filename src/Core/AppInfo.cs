using System;
using System.Globalization;

namespace SolvaTro.Core
{
    /// <summary>
    /// Facts about this launcher build: its version, its own file and the mirrors baked into it.
    /// </summary>
    public static class AppInfo
    {
        /// <summary>
        /// The assembly's own version in three parts, e.g. "1.0.0"; the build sets the exe's
        /// ProductVersion to the same text, which Program.TryHandOffToInstalled compares.
        /// </summary>
        public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version.ToString(3);

        /// <summary>
        /// The launcher's own file. Taken from this assembly rather than the process, so under Mono
        /// it names SolvaTro.exe and not the mono binary.
        /// </summary>
        public static string CurrentExePath { get { return typeof(AppInfo).Assembly.Location; } }

        /// <summary>
        /// Default mirrors, all on <see cref="ChannelInfo.MirrorDomain"/>; a signed channel may
        /// replace them and --cdn overrides them.
        /// </summary>
        public static readonly string[] BakedMirrors =
        {
            "https://pelleno.online/static/welvanix-win/",
            "https://eu.pelleno.online/static/welvanix-win/",
        };

        public static string UserAgent { get { return "SolvaTro/" + Version; } }

        /// <summary>
        /// Compares dotted version numbers; missing parts count as 0, so "1.0" equals "1.0.0".
        /// Text that is not a version sorts below every version.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            var va = ParseVersion(a);
            var vb = ParseVersion(b);
            if (va == null || vb == null) return (va == null ? 0 : 1) - (vb == null ? 0 : 1);
            return va.CompareTo(vb);
        }

        /// <summary>
        /// One to four dot-separated non-negative numbers, e.g. "1.2.3"; null when the text is not
        /// such a version. Missing parts are filled with 0.
        /// </summary>
        public static Version ParseVersion(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var parts = s.Split('.');
            if (parts.Length > 4) return null;
            var n = new int[4];
            for (int i = 0; i < parts.Length; i++)
            {
                var p = parts[i];
                // Digits only: no sign, no spaces and no empty part ("1..2").
                if (p.Length == 0 || p.Length > 9) return null;
                foreach (char c in p)
                    if (c < '0' || c > '9') return null;
                n[i] = int.Parse(p, CultureInfo.InvariantCulture);
            }
            return new Version(n[0], n[1], n[2], n[3]);
        }
    }
}
