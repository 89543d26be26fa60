/*
 * Holds the four launcher settings and reads and writes them as a JSON object. Load starts from
 * the field defaults and overrides each one only when the file supplies an acceptable value. Save
 * writes every field through an atomic write.
 */
using System;
using System.IO;

namespace SolvaTro.Core
{
    /// <summary>
    /// User settings (launcher.json). A missing or unreadable file gives the defaults;
    /// an unreadable one is kept as *.bad.
    /// </summary>
    public sealed class Settings
    {
        public string GameDir;
        public string Channel = "release";
        public bool CloseOnLaunch = true;
        public string Language = "";    // "", "ru" or "en"

        /// <summary>
        /// Accepts 1 to 32 characters of lowercase ASCII letters, digits, '-' or '_'; for example,
        /// "beta-2" passes, while "Beta" and "beta.2" fail.
        /// </summary>
        public static bool IsValidChannelName(string c)
        {
            if (string.IsNullOrEmpty(c) || c.Length > 32) return false;
            foreach (char ch in c)
            {
                if (!((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_'))
                    return false;
            }
            return true;
        }

        public static Settings Load(string path)
        {
            var s = new Settings();
            // A missing file is not an error: the defaults are returned without logging or a
            // backup.
            if (!File.Exists(path)) return s;
            try
            {
                var root = Json.ParseObject(File.ReadAllBytes(path));
                // An absent key leaves GameDir null.
                s.GameDir = root.GetStringOrNull("gameDir");
                string ch = root.GetStringOrNull("channel");
                // An invalid channel keeps the "release" default rather than failing the whole
                // load.
                if (ch != null)
                {
                    if (IsValidChannelName(ch)) s.Channel = ch;
                    else Log.Warn("launcher.json: invalid channel '" + ch + "', using " + s.Channel);
                }
                s.CloseOnLaunch = root.GetBool("closeOnLaunch", true);
                string lang = root.GetStringOrNull("language");
                // Any value other than "ru" or "en", including an absent key, becomes the empty
                // string.
                s.Language = lang == "ru" || lang == "en" ? lang : "";
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
            {
                // Fields assigned before the failure keep the values already read, and the rest
                // stay at their defaults.
                Log.Error("launcher.json unreadable, using defaults (kept as launcher.json.bad)", ex);
                // The bad file stays in place, so each later Load reads it and backs it up again
                // until a Save replaces it.
                try { File.Copy(path, path + ".bad", overwrite: true); } catch (Exception e) { Log.Warn("could not back up launcher.json", e); }
            }
            return s;
        }

        public void Save(string path)
        {
            var root = new JsonObject();
            root["gameDir"] = GameDir;
            root["channel"] = Channel;
            root["closeOnLaunch"] = CloseOnLaunch;
            root["language"] = Language;
            FileUtil.WriteAtomic(path, Json.SerializeUtf8(root));
        }
    }
}
