using System;

namespace SolvaTro.Core
{
    /// <summary>
    /// A download mirror; <see cref="DownUntilUtc"/> marks it as unavailable until that time.
    /// </summary>
    public sealed class Mirror
    {
        public string BaseUrl { get; }
        /// <summary>
        /// MinValue means the mirror is available; it is internal so only this assembly sets the
        /// down time.
        /// </summary>
        internal DateTime DownUntilUtc = DateTime.MinValue;

        public Mirror(string baseUrl) { BaseUrl = baseUrl; }
        public override string ToString() { return BaseUrl; }
    }
}
