using System;
using System.Collections;
using System.Collections.Generic;

namespace SolvaTro.Core
{
    /// <summary>
    /// A JSON object that keeps its keys in insertion order. Values are string, long, bool, null,
    /// List&lt;object&gt; or JsonObject.
    /// </summary>
    public sealed class JsonObject : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<string> _order = new List<string>();
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);

        /// <summary>A missing key reads as null; setting a new key appends it to the key order.</summary>
        public object this[string key]
        {
            get { object v; return _values.TryGetValue(key, out v) ? v : null; }
            set
            {
                if (!_values.ContainsKey(key)) _order.Add(key);
                _values[key] = value;
            }
        }

        public bool ContainsKey(string key) { return _values.ContainsKey(key); }
        public IEnumerable<string> Keys { get { return _order; } }

        public string GetString(string key) { return Required<string>(key, "a string"); }
        public string GetStringOrNull(string key) { return Optional<string>(key, "a string"); }
        public long GetLong(string key) { return Required<long>(key, "an integer"); }
        public long? GetLongOrNull(string key) { return this[key] == null ? (long?)null : GetLong(key); }
        public JsonObject GetObject(string key) { return Required<JsonObject>(key, "an object"); }
        public JsonObject GetObjectOrNull(string key) { return Optional<JsonObject>(key, "an object"); }
        public List<object> GetArray(string key) { return Required<List<object>>(key, "an array"); }
        public List<object> GetArrayOrNull(string key) { return Optional<List<object>>(key, "an array"); }

        /// <summary>A missing or null value gives the default; any other non-boolean value throws.</summary>
        public bool GetBool(string key, bool defaultValue)
        {
            return this[key] == null ? defaultValue : Required<bool>(key, "true or false");
        }

        private T Required<T>(string key, string what)
        {
            object v;
            if (!_values.TryGetValue(key, out v) || v == null) throw new JsonException("'" + key + "' is missing");
            if (!(v is T)) throw new JsonException("'" + key + "' must be " + what);
            return (T)v;
        }

        private T Optional<T>(string key, string what) where T : class
        {
            var v = this[key];
            if (v == null) return null;
            var t = v as T;
            if (t == null) throw new JsonException("'" + key + "' must be " + what);
            return t;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            foreach (var k in _order) yield return new KeyValuePair<string, object>(k, _values[k]);
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
