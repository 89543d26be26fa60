using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaTro.Core
{
    /// <summary>One entry of the signed news feed; title and text are kept per language ("ru", "en").</summary>
    public sealed class NewsItem
    {
        public DateTime Date;
        public Dictionary<string, string> Title = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> Text = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>An http(s) link for the item, or null.</summary>
        public string Url;

        /// <summary>The text in lang, else English, else Russian, else any language, else "".</summary>
        public static string Pick(Dictionary<string, string> map, string lang)
        {
            string s;
            foreach (var l in new[] { lang, "en", "ru" })
                if (l != null && map.TryGetValue(l, out s) && !string.IsNullOrEmpty(s)) return s;
            return map.Values.FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";
        }
    }
}
