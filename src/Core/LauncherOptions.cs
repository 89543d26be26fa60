using System.Collections.Generic;

namespace SolvaTro.Core
{
    /// <summary>
    /// Per-session overrides from the command line; LaunchArgs fills them and the engine reads them.
    /// </summary>
    public sealed class LauncherOptions
    {
        /// <summary>Files, settings and logs beside the launcher; no registry, shortcuts or uninstall entry.</summary>
        public bool Portable;
        /// <summary>Absolute launcher folder given by --install-root, or null.</summary>
        public string InstallRootOverride;
        /// <summary>Normalized mirror URLs from --cdn; non-empty means the mirror list is locked.</summary>
        public List<string> CdnOverride = new List<string>();
        /// <summary>Absolute PEM paths from --trust-key, accepted only together with --cdn.</summary>
        public List<string> TrustKeyFiles = new List<string>();
        /// <summary>Channel name from --channel, or null for the saved setting.</summary>
        public string ChannelOverride;
    }
}
