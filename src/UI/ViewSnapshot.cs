using SolvaTro.Core;

namespace SolvaTro.UI
{
    /// <summary>
    /// Everything MainViewModel.Render needs to draw one state of the window.
    /// </summary>
    public sealed class ViewSnapshot
    {
        public LauncherState State { get; set; }
        public bool FirstRun { get; set; }
        public bool FirstRunBusy { get; set; }
        public bool RepairNeeded { get; set; }
        public bool HasInstall { get; set; }
        public string? InstalledVersion { get; set; }
        public string? ChannelVersion { get; set; }
        public long? DownloadSize { get; set; }
        public TransferProgress? Progress { get; set; }
        public string? ErrorMessage { get; set; }
        public ErrorCode? ErrorCode { get; set; }
        /// <summary>The user started a verify (Cancel instead of Pause, default banner).</summary>
        public bool ExplicitVerify { get; set; }
        /// <summary>A transient message that replaces the status text.</summary>
        public string? Notice { get; set; }
    }
}
