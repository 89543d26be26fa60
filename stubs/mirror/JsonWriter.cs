// A stand-in for the game's CDN, for local runs and tests (not part of the launcher).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace StubMirror
{
    /// <summary>
    /// Tiny compact JSON writer: string, long, bool, null, Obj (key order kept) and lists.
    /// </summary>
    public static class JsonWriter
    {
        /// <summary>A JSON object that keeps its key order; collection-initializer friendly.</summary>
        public sealed class Obj : List<KeyValuePair<string, object>>
        {
            public void Add(string key, object value)
            {
                Add(new KeyValuePair<string, object>(key, value));
            }
        }

        /// <summary>The value as UTF-8 JSON bytes (no BOM).</summary>
        public static byte[] Utf8(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return new UTF8Encoding(false).GetBytes(sb.ToString());
        }

        static void Write(StringBuilder sb, object v)
        {
            if (v == null) sb.Append("null");
            else if (v is string s) WriteString(sb, s);
            else if (v is bool b) sb.Append(b ? "true" : "false");
            else if (v is long l) sb.Append(l.ToString(CultureInfo.InvariantCulture));
            else if (v is Obj o)
            {
                sb.Append('{');
                for (var n = 0; n < o.Count; n++)
                {
                    if (n > 0) sb.Append(',');
                    WriteString(sb, o[n].Key);
                    sb.Append(':');
                    Write(sb, o[n].Value);
                }
                sb.Append('}');
            }
            else if (v is IEnumerable list)
            {
                sb.Append('[');
                var n = 0;
                foreach (var item in list)
                {
                    if (n++ > 0) sb.Append(',');
                    Write(sb, item);
                }
                sb.Append(']');
            }
            else throw new ArgumentException("cannot write " + v.GetType().Name + " as JSON");
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
            {
                // Quote and backslash escaped, control characters as \uXXXX, the rest as is.
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            sb.Append('"');
        }
    }
}
