/*
 * Lists the error categories the launcher reports; members have no explicit values, so each number
 * is its declaration position and inserting or reordering members shifts every later number.
 */
namespace SolvaTro.Core
{
    /// <summary>
    /// Stable error codes.
    /// </summary>
    public enum ErrorCode
    {
        Internal,
        Network,
        ChannelInvalid,
        ChannelSignature,
        ManifestInvalid,
        ManifestHash,
        UnsafePath,
        PathTooLong,
        DiskSpace,
        DownloadFailed,
        GameRunning,
        NotInstalled,
        Io,
        LauncherOutdated,
        SelfUpdateFailed,
        InvalidGameDir,
        Cancelled,
        Busy,
        Usage,
    }
}
