using System;

namespace SolvaTro.Core
{
    /// <summary>Malformed JSON, or a value of the wrong type or missing where one is required.</summary>
    public sealed class JsonException : Exception
    {
        public JsonException(string message, Exception inner = null) : base(message, inner) { }
    }
}
