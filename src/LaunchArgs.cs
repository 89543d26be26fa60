using SolvaTro.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SolvaTro
{
    /// <summary>
    /// Installer flags:
    ///   --install              confirm installation into the current game directory (skip "no game detected")
    ///   --install-root DIR     alternative launcher path (mostly for testing)
    ///   --portable             files/config/logs near the launcher, no registry/shortcuts/uninstall entry
    ///   --cdn URL;URL          mirrors to try instead of the channel list (for tests)
    ///   --trust-key FILE.pem   add a public RSA key (PEM) - ONLY together with --cdn
    ///   --verbose              a copy of the operation log goes to stderr
    ///   --channel NAME         channel override
    ///
    /// Headless automation:
    ///   --headless COMMAND     COMMAND = install | update | verify | status | uninstall
    ///   --update               auto-update run: the launcher waits a short time for the game to exit;
    ///                          `SolvaTro.exe --update` (portable or installed)
    ///   stdout = single-line records LAUNCHER/STATE/PLAN/PROGRESS/STATUS/NEWS/SELFUPDATE/DONE or ERROR + exit code
    ///      0 ok
    ///      1 error (detail on stderr + in the log)
    ///      2 usage error
    ///
    /// Internal (relaunch after a self-update, do not use manually):
    ///   --wait-for-mutex --self-updated-from VERSION
    /// </summary>
    public sealed class LaunchArgs
    {
        public LauncherOptions Options = new LauncherOptions();
        /// <summary>
        /// Raw holds the user-facing options to pass on; headless, selftest, screenshot and
        /// internal flags are never added.
        /// </summary>
        public List<string> Raw = new List<string>();
        /// <summary>
        /// The exact argv, kept so a relaunch can reproduce it after internal flags are removed.
        /// </summary>
        public string[] Original = new string[0];
        public List<string> Positional = new List<string>();
        public List<string> Unknown = new List<string>();

        public bool Install;
        public bool Uninstall;
        public bool AutoUpdate;
        public bool Headless;
        public string HeadlessCommand;
        public bool SelfTest;
        public string ScreenshotDir;
        public bool WaitForMutex;
        public string SelfUpdatedFrom;
        public bool Verbose;
        public string Lang;

        public static LaunchArgs Parse(string[] argv)
        {
            var a = new LaunchArgs { Original = argv };
            for (int i = 0; i < argv.Length; i++)
            {
                string s = argv[i];
                Func<string> next = () =>
                {
                    // A value-taking flag at the end of argv is a usage error; argv[++i] moves the
                    // loop past the value it consumes.
                    if (i + 1 >= argv.Length) throw new LauncherException(ErrorCode.Usage, "err_internal", "missing value after " + s);
                    return argv[++i];
                };
                switch (s)
                {
                    case "--install": a.Install = true; a.Raw.Add(s); break;
                    case "--uninstall": a.Uninstall = true; a.Raw.Add(s); break;
                    case "--update": a.AutoUpdate = true; a.Raw.Add(s); break;
                    case "--selftest": a.SelfTest = true; break;
                    case "--screenshot": a.ScreenshotDir = next(); break;
                    case "--headless": a.Headless = true; break;
                    case "--verbose": a.Verbose = true; a.Raw.Add(s); break;
                    case "--portable": a.Options.Portable = true; a.Raw.Add(s); break;
                    case "--wait-for-mutex": a.WaitForMutex = true; break;
                    case "--self-updated-from": a.SelfUpdatedFrom = next(); break;
                    case "--lang":
                        {
                            string v = next();
                            if (v != "ru" && v != "en") throw new LauncherException(ErrorCode.Usage, "err_internal", "--lang must be ru or en");
                            a.Lang = v; a.Raw.Add(s); a.Raw.Add(v);
                        }
                        break;
                    case "--cdn":
                        {
                            string v = next();
                            // Both ';' and ',' separate mirrors, and empty parts are skipped; any
                            // part that does not normalise fails the whole parse.
                            foreach (string part in v.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                string m = ChannelInfo.NormalizeMirror(part);
                                if (m == null) throw new LauncherException(ErrorCode.Usage, "err_internal", "--cdn needs an absolute http(s) URL: " + part);
                                a.Options.CdnOverride.Add(m);
                            }
                            a.Raw.Add(s); a.Raw.Add(v);
                        }
                        break;
                    case "--trust-key":
                        {
                            // The key path is made absolute here, so a relaunch from another
                            // working directory still finds the file.
                            string k = Path.GetFullPath(next());
                            a.Options.TrustKeyFiles.Add(k);
                            a.Raw.Add(s); a.Raw.Add(k);
                        }
                        break;
                    case "--channel":
                        {
                            string v = next();
                            if (!Settings.IsValidChannelName(v)) throw new LauncherException(ErrorCode.Usage, "err_internal", "bad channel name: " + v);
                            a.Options.ChannelOverride = v;
                            a.Raw.Add(s); a.Raw.Add(v);
                        }
                        break;
                    case "--install-root":
                        {
                            // The root is made absolute here, so a relaunch from another
                            // working directory still uses the same install.
                            a.Options.InstallRootOverride = Path.GetFullPath(next());
                            a.Raw.Add(s); a.Raw.Add(a.Options.InstallRootOverride);
                        }
                        break;
                    default:
                        // Arguments without a leading dash are positional; unknown dashed flags
                        // are collected, not rejected.
                        if (!s.StartsWith("-", StringComparison.Ordinal)) a.Positional.Add(s);
                        else a.Unknown.Add(s);
                        break;
                }
            }
            // Only the first positional argument is taken as the headless command; Run checks it
            // against the known commands.
            if (a.Headless && a.Positional.Count > 0) a.HeadlessCommand = a.Positional[0];
            // Checked after the loop so the order of --trust-key and --cdn does not matter.
            if (a.Options.TrustKeyFiles.Count > 0 && a.Options.CdnOverride.Count == 0)
                throw new LauncherException(ErrorCode.Usage, "err_internal",
                    "--trust-key is only accepted together with --cdn (local test CDN)");
            return a;
        }

        /// <summary>Join argv back for the self-update relaunch.</summary>
        public static string Join(IEnumerable<string> args)
        {
            var sb = new StringBuilder();
            foreach (string a in args)
            {
                if (sb.Length > 0) sb.Append(' ');
                // Non-empty arguments without space, tab or quote pass through unquoted; an empty
                // one becomes "".
                if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) { sb.Append(a); continue; }
                sb.Append('"');
                // Backslashes are counted because they are only special right before a quote under
                // Windows argv parsing.
                int backslashes = 0;
                foreach (char c in a)
                {
                    if (c == '\\') backslashes++;
                    else if (c == '"') { sb.Append('\\', backslashes * 2 + 1).Append('"'); backslashes = 0; }
                    else { sb.Append('\\', backslashes).Append(c); backslashes = 0; }
                }
                // Trailing backslashes are doubled so the closing quote is not escaped: a path
                // ending in a backslash, with a space, ends \\".
                sb.Append('\\', backslashes * 2).Append('"');
            }
            return sb.ToString();
        }
    }
}
