/*
 * Runs code-level checks in-process. Each Check prints a PASS or FAIL line through Headless.Out
 * and counts failures in _fail, and Run returns 0 when none failed, otherwise 1. Inputs are built
 * in memory, and RunPathVectors adds table-driven path cases from an embedded text resource.
 * Throws counts only LauncherException, JsonException and ArgumentException as an expected
 * rejection, so any other exception escapes and ends the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using SolvaTro.Core;

namespace SolvaTro {
    /// <summary>`SolvaTro.exe --selftest`: code-level checks of paths, reparse tags, mirrors, signatures, JSON, manifests and versions.</summary>
    internal static class SelfTest {
        /// <summary>
        /// Run never resets this count, so a second Run in the same process would also report the
        /// earlier failures.
        /// </summary>
        private static int _fail;

        public static int Run() {
            // English is fixed so that messages produced by the code under test do not depend on
            // the saved language.
            L.Init("en");
            Headless.Out("SELFTEST launcher " + AppInfo.Version);

            // The empty path is checked here on its own, apart from the vector file.
            Check("path rejected '' (empty)", PathSafety.CheckRelativePath("") != null);
            RunPathVectors();

            // reparse-point tags: only links count, cloud/WOF/dedup files are plain files
            Check("tag junction 0xA0000003 is a link", PathSafety.IsLinkReparseTag(0xA0000003));
            Check("tag symlink 0xA000000C is a link", PathSafety.IsLinkReparseTag(0xA000000C));
            Check("tag name-surrogate bit 0x20000000 (e.g. 0xA000001D) is a link", PathSafety.IsLinkReparseTag(0xA000001D));
            Check("tag OneDrive 0x9000601A is not a link", !PathSafety.IsLinkReparseTag(0x9000601A));
            Check("tag cloud 0x9000E01A is not a link", !PathSafety.IsLinkReparseTag(0x9000E01A));
            Check("tag cloud 0x9000001A is not a link", !PathSafety.IsLinkReparseTag(0x9000001A));
            Check("tag WOF 0x80000017 is not a link", !PathSafety.IsLinkReparseTag(0x80000017));
            Check("tag dedup 0x80000013 is not a link", !PathSafety.IsLinkReparseTag(0x80000013));

            // These tests pin the length limits together: "C:\" plus 95 characters is a
            // 98-character game dir, and 99 characters must fail with InvalidGameDir.
            Check("MAX_REL_PATH = 160", PathSafety.MaxRelPath == 160);
            Check("MAX_GAME_DIR = 98", Installer.MaxGameDir == 98);
            Check("game dir of 98 chars passes the length rule", Installer.CheckGameDirRules("C:\\" + new string('g', 95), @"C:\Launcher-root-test") == null);
            Check("game dir of 99 chars is refused", Installer.CheckGameDirRules("C:\\" + new string('g', 96), @"C:\Launcher-root-test")?.Code == ErrorCode.InvalidGameDir);
            // 98 + 1 separator + 160 = 259 characters, so this passes only if
            // PathSafety.MaxFullPath is 259.
            Check("98-char game dir + 160-char path fits MAX_PATH", PathSafety.ResolveUnder("C:\\" + new string('g', 95), "a/" + new string('b', 158)).Length == PathSafety.MaxFullPath);
            // The mirror rule under test requires https, an exact host or a subdomain with a dot
            // boundary, and no explicit port; a lookalike prefix or an appended domain must be
            // refused.
            Check("mirror https://pelleno.online allowed", ChannelInfo.IsAllowedChannelMirror("https://pelleno.online/static/welvanix-win/"));
            Check("mirror https://eu.pelleno.online allowed", ChannelInfo.IsAllowedChannelMirror("https://eu.pelleno.online/static/welvanix-win/"));
            Check("mirror http://pelleno.online refused", !ChannelInfo.IsAllowedChannelMirror("http://pelleno.online/static/welvanix-win/"));
            Check("mirror https://evilpelleno.online refused", !ChannelInfo.IsAllowedChannelMirror("https://evilpelleno.online/x/"));
            Check("mirror https://pelleno.online.evil.com refused", !ChannelInfo.IsAllowedChannelMirror("https://pelleno.online.evil.com/x/"));
            Check("mirror with a port refused", !ChannelInfo.IsAllowedChannelMirror("https://pelleno.online:8443/x/"));
            // Compiled() must load its key set without throwing.
            Check("compiled keys load (k1, k2, >= 2048 bit)", !Throws(() => TrustedKeySet.Compiled()));
            // The two envelopes differ only in keyId: an unknown id must be refused, and a known
            // id with a bogus signature must also be refused.
            Check("envelope with an unknown keyId is rejected", Throws(() => ChannelSignature.Open(Utf8("{\"schema\":1,\"keyId\":\"zz\",\"payload\":\"e30=\",\"sig\":\"AA==\"}"), TrustedKeySet.Compiled())));
            Check("envelope with a bad k1 signature is rejected", Throws(() => ChannelSignature.Open(Utf8("{\"schema\":1,\"keyId\":\"k1\",\"payload\":\"e30=\",\"sig\":\"AA==\"}"), TrustedKeySet.Compiled())));

            const string root = @"C:\Games\WELVANIX";
            // Forward slashes in the relative path come back as backslashes under the root.
            Check("resolve inside", PathSafety.ResolveUnder(root, "a/b.txt") == @"C:\Games\WELVANIX\a\b.txt");
            Check("resolve rejects ..", Throws(() => PathSafety.ResolveUnder(root, "../WELVANIX2/x")));
            Check("resolve rejects prefix sibling", Throws(() => PathSafety.ResolveUnder(root, "..\\CTSx")));
            // "WELVANIX2" starts with the same text as the root but is a sibling, so a plain
            // string-prefix test would wrongly accept it.
            Check("strictly-under is separator aware", !PathSafety.IsStrictlyUnder(@"C:\Games\WELVANIX2\a", root));
            // The relative part is 100 + 1 + 100 + 1 + 90 = 292 characters, over the 160 limit, so
            // resolving it must throw.
            Check("long path fails loudly", Throws(() => PathSafety.ResolveUnder(root, new string('a', 100) + "/" + new string('b', 100) + "/" + new string('c', 90))));

            // The payload covers a quote, a backslash, a newline, a control character, a non-ASCII
            // letter, a long beyond the int range, a null and a nested array.
            JsonObject j = Json.ParseObject(Json.SerializeUtf8(new JsonObject { ["s"] = "q\"\\\n\u0001ж", ["n"] = 1234567890123L, ["b"] = true, ["z"] = null, ["a"] = new List<object> { 1L, "x", new JsonObject() } }));
            Check("json roundtrip string", j.GetString("s") == "q\"\\\n\u0001ж");
            Check("json roundtrip long", j.GetLong("n") == 1234567890123L);
            Check("json roundtrip bool/null", j.GetBool("b", false) && j["z"] == null);
            Check("json rejects duplicate keys", Throws(() => Json.Parse("{\"a\":1,\"a\":2}")));
            Check("json rejects trailing garbage", Throws(() => Json.Parse("{} x")));
            Check("json rejects bad utf8", Throws(() => Json.Parse(new byte[] { 0x22, 0xC3, 0x28, 0x22 })));

            // 64 hex characters, which is the length of a SHA-256 digest; the value itself does
            // not matter to the parser.
            string sha = new string('a', 64);
            Check("manifest ok", !Throws(() => Manifest.Parse(Utf8(ManifestJson("CounterTacticalStrike.exe", sha)))));
            Check("manifest rejects traversal", Throws(() => Manifest.Parse(Utf8(ManifestJson("../evil.exe", sha)))));
            Check("manifest rejects short sha", Throws(() => Manifest.Parse(Utf8(ManifestJson("CounterTacticalStrike.exe", "abc")))));
            // "A.exe" and "a.EXE" differ only by case, so they count as the same file.
            Check("manifest rejects duplicate (case-insensitive)", Throws(() => Manifest.Parse(Utf8("{\"schema\":1,\"version\":\"1\",\"build\":\"b\",\"exe\":\"A.exe\",\"files\":[{\"path\":\"A.exe\",\"size\":1,\"sha256\":\"" + sha + "\",\"enc\":\"raw\"},{\"path\":\"a.EXE\",\"size\":1,\"sha256\":\"" + sha + "\",\"enc\":\"raw\"}]}"))));
            // "d" as a file and "d/x", which needs "d" to be a folder, cannot both exist on disk.
            Check("manifest rejects file/dir clash", Throws(() => Manifest.Parse(Utf8("{\"schema\":1,\"version\":\"1\",\"build\":\"b\",\"exe\":\"A.exe\",\"files\":[{\"path\":\"A.exe\",\"size\":1,\"sha256\":\"" + sha + "\",\"enc\":\"raw\"},{\"path\":\"d\",\"size\":1,\"sha256\":\"" + sha + "\",\"enc\":\"raw\"},{\"path\":\"d/x\",\"size\":1,\"sha256\":\"" + sha + "\",\"enc\":\"raw\"}]}"))));
            Check("manifest rejects unknown enc", Throws(() => Manifest.Parse(Utf8(ManifestJson("CounterTacticalStrike.exe", sha).Replace("\"raw\"", "\"zstd\"")))));
            // Components compare as numbers, so 10 is greater than 9, and a missing trailing
            // component counts as 0.
            Check("version compare", AppInfo.CompareVersions("1.0.10", "1.0.9") > 0 && AppInfo.CompareVersions("1.0", "1.0.0") == 0);
            Check("version garbage sorts low", AppInfo.CompareVersions("x", "0.0.1") < 0);
            // Expected: "a b" is quoted for its space, c"d is quoted with the quote escaped as \",
            // and e\ has no space so it stays unquoted with its backslash.
            Check("arg join quoting", LaunchArgs.Join(new[] { "a b", "c\"d", "e\\" }) == "\"a b\" \"c\\\"d\" e\\");

            // The final line carries the failure count that an agent reads.
            Headless.Out(_fail == 0 ? "SELFTEST PASS" : "SELFTEST FAIL " + _fail);
            return _fail == 0 ? 0 : 1;
        }

        /// <summary>Runs the embedded path-vectors.txt: OK and BAD relative paths, and COLLIDE pairs that a manifest must refuse.</summary>
        private static void RunPathVectors() {
            string spec;
            // The resource name must match exactly; a missing resource becomes one FAIL and the
            // vectors are skipped.
            using (Stream s = typeof(SelfTest).Assembly.GetManifestResourceStream("path-vectors.txt")) {
                if (s == null) { Check("path-vectors.txt is embedded", false); return; }
                using (StreamReader r = new StreamReader(s, Encoding.UTF8)) spec = r.ReadToEnd();
            }
            string sha = new string('a', 64);
            int n = 0;
            // CRLF is normalised first so a trailing \r never becomes part of a value.
            foreach (string line in spec.Replace("\r\n", "\n").Split('\n')) {
                if (line.Length == 0 || line[0] == '#') continue;
                // Only the first space splits a line, so a value may itself contain spaces.
                int sp = line.IndexOf(' ');
                if (sp < 0) { Check("vector line '" + line + "' is well-formed", false); continue; }
                string kind = line.Substring(0, sp);
                string value = Unescape(line.Substring(sp + 1));
                n++;
                if (kind == "OK") Check("vector OK '" + Printable(value) + "' (" + value.Length + ")", PathSafety.CheckRelativePath(value) == null);
                else if (kind == "BAD") Check("vector BAD '" + Printable(value) + "' (" + value.Length + ")", PathSafety.CheckRelativePath(value) != null);
                else if (kind == "COLLIDE") {
                    // A COLLIDE value is two paths joined by '|'; each must pass alone, and a
                    // manifest that holds both must be refused.
                    string[] p = value.Split('|');
                    bool ok = p.Length == 2 && PathSafety.CheckRelativePath(p[0]) == null && PathSafety.CheckRelativePath(p[1]) == null;
                    string man = "{\"schema\":1,\"version\":\"1\",\"build\":\"b\",\"exe\":\"" + p[0] + "\",\"files\":["
                               + "{\"path\":\"" + p[0] + "\",\"size\":1,\"sha256\":\"" + sha + "\",\"enc\":\"raw\"},"
                               + "{\"path\":\"" + (p.Length > 1 ? p[1] : "") + "\",\"size\":1,\"sha256\":\"" + sha + "\",\"enc\":\"raw\"}]}";
                    Check("vector COLLIDE '" + value + "'", ok && Throws(() => Manifest.Parse(Utf8(man))));
                } else Check("vector kind '" + kind + "' is known", false);
            }
            // At least 50 vectors are expected, so a truncated or nearly empty resource fails.
            Check("path vectors loaded (" + n + ")", n >= 50);
        }

        private static string Unescape(string s) {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++) {
                if (s[i] == '\\' && i + 6 <= s.Length && s[i + 1] == 'u' && int.TryParse(s.Substring(i + 2, 4), System.Globalization.NumberStyles.AllowHexSpecifier, null, out int code)) { sb.Append((char)code); i += 5; continue; }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        private static string ManifestJson(string path, string sha) {
            // The same path serves as both the exe and the only file entry, so a bad path is
            // caught by the path rules in either place.
            return "{\"schema\":1,\"version\":\"1.0\",\"build\":\"b\",\"exe\":\"" + path + "\",\"files\":[{\"path\":\"" + path + "\",\"size\":3,\"sha256\":\"" + sha + "\",\"enc\":\"raw\"}]}";
        }
        private static byte[] Utf8(string s) { return new UTF8Encoding(false).GetBytes(s); }
        /// <summary>
        /// Characters below 0x20 are printed as \x and two hex digits, for example a tab as \x09,
        /// so each PASS or FAIL result stays on one output line.
        /// </summary>
        private static string Printable(string s) { StringBuilder sb = new StringBuilder(); foreach (char c in s) { if (c < 0x20) sb.Append("\\x" + ((int)c).ToString("x2")); else sb.Append(c); } return sb.ToString(); }
        /// <summary>
        /// Only the three rejection types count as "threw"; anything else propagates and aborts the
        /// run instead of being counted as a pass.
        /// </summary>
        private static bool Throws(Action a) { try { a(); return false; } catch (Exception e) when (e is LauncherException || e is JsonException || e is ArgumentException) { return true; } }
        /// <summary>
        /// Overload for calls that return a value; the result is discarded.
        /// </summary>
        private static bool Throws(Func<object> f) { return Throws(new Action(() => f())); }
        private static void Check(string name, bool ok) { if (!ok) _fail++; Headless.Out((ok ? "PASS " : "FAIL ") + name); }
    }
}
