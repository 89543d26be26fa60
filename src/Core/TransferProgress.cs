using System;

namespace SolvaTro.Core
{
    /// <summary>
    /// One progress report of a long operation (hashing, copying, downloading, applying).
    /// </summary>
    public sealed class TransferProgress
    {
        public ProgressPhase Phase { get; set; }
        /// <summary>Bytes done and in total; Total is 0 when not known.</summary>
        public long Done { get; set; }
        public long Total { get; set; }
        public double BytesPerSecond { get; set; }
        /// <summary>Remaining time, or null while no speed is known.</summary>
        public TimeSpan? Eta { get; set; }
        public int ItemsDone { get; set; }
        public int ItemsTotal { get; set; }

        /// <summary>Done over Total, kept within 0..1; 0 when the total is not known.</summary>
        public double Fraction
        {
            get { return Total <= 0 ? 0d : Math.Max(0d, Math.Min(1d, (double)Done / Total)); }
        }
    }
}
