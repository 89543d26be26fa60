/*
 * Names the launcher's UI states; members carry implicit values, Checking being zero and the rest
 * numbered in declaration order.
 */
namespace SolvaTro.Core
{
    /// <summary>
    /// Primary UI states.
    /// </summary>
    public enum LauncherState
    {
        Checking,
        NotInstalled,
        UpdateAvailable,
        Downloading,
        Paused,
        Applying,
        Verifying,
        Ready,
        Offline,
        Error,
        SelfUpdating,
        Uninstalling,
    }
}
