/*
 * Wraps failures in one exception type that carries an ErrorCode, a localization key with its
 * format arguments, and a technical detail kept as the base Message. From converts any exception
 * into this type by testing its kind in a fixed order, and returns an existing LauncherException
 * unchanged. UserMessage formats the key through L each time it is read, so it follows the current
 * language. CodeName gives the upper-case name of a code.
 */
using System;

namespace SolvaTro.Core
{
    /// <summary>A launcher-level error with a machine code and a localized user message.</summary>
    public sealed class LauncherException : Exception
    {
        public ErrorCode Code { get; }
        public string UserMessageKey { get; }
        public object[] UserArgs { get; }

        public LauncherException(ErrorCode code, string userMessageKey, string detail,
                                 Exception inner = null, params object[] userArgs)
            : base(detail, inner)
        {
            Code           = code;
            UserMessageKey = userMessageKey;
            // An explicit null for userArgs becomes an empty array, so L.F receives no arguments
            // and returns the text unformatted.
            UserArgs       = userArgs ?? new object[0];
        }

        /// <summary>The user-facing text in the current language.</summary>
        public string UserMessage { get { return L.F(UserMessageKey, UserArgs); } }

        /// <summary>The upper-case code name of an error code.</summary>
        public static string CodeName(ErrorCode c)
        {
            switch (c)
            {
                case ErrorCode.Internal:         return "INTERNAL";
                case ErrorCode.Network:          return "NETWORK";
                case ErrorCode.ChannelInvalid:   return "CHANNEL_INVALID";
                case ErrorCode.ChannelSignature: return "CHANNEL_SIGNATURE";
                case ErrorCode.ManifestInvalid:  return "MANIFEST_INVALID";
                case ErrorCode.ManifestHash:     return "MANIFEST_HASH";
                case ErrorCode.UnsafePath:       return "UNSAFE_PATH";
                case ErrorCode.PathTooLong:      return "PATH_TOO_LONG";
                case ErrorCode.DiskSpace:        return "DISK_SPACE";
                case ErrorCode.DownloadFailed:   return "DOWNLOAD_FAILED";
                case ErrorCode.GameRunning:      return "GAME_RUNNING";
                case ErrorCode.NotInstalled:     return "NOT_INSTALLED";
                case ErrorCode.Io:               return "IO";
                case ErrorCode.LauncherOutdated: return "LAUNCHER_OUTDATED";
                case ErrorCode.SelfUpdateFailed: return "SELF_UPDATE_FAILED";
                case ErrorCode.InvalidGameDir:   return "INVALID_GAME_DIR";
                case ErrorCode.Cancelled:        return "CANCELLED";
                case ErrorCode.Busy:             return "BUSY";
                case ErrorCode.Usage:            return "USAGE";
                // Any code without a case here falls back to its enum name in upper case, without
                // the underscores the listed cases insert.
                default:                         return c.ToString().ToUpperInvariant();
            }
        }

        /// <summary>Map any exception to a LauncherException, keeping the original detail.</summary>
        public static LauncherException From(Exception e)
        {
            var le = e as LauncherException;
            // An exception that is already wrapped is returned as it is, keeping its code and
            // message key.
            if (le != null) return le;

            // Cancellation is tested first. TaskCanceledException derives from
            // OperationCanceledException, so it also maps to Cancelled.
            if (e is OperationCanceledException)
                return new LauncherException(ErrorCode.Cancelled, "err_cancelled", "cancelled", e);

            // PathTooLongException derives from IOException, so it must be tested before the
            // general IO branch below or it would be reported as err_io.
            if (e is System.IO.PathTooLongException)
                return new LauncherException(ErrorCode.PathTooLong, "err_path_too_long", e.Message, e);

            // A full disk surfaces as an IOException ("there is not enough space on the disk"),
            // so the ordinary "access/IO" branch would swallow the most common local cause.
            if (FileUtil.IsDiskFull(e))
                return FileUtil.DiskFull("writing files", e);

            // The remaining access and IO errors pass e.Message as the single argument that fills
            // the {0} in err_io.
            if (e is UnauthorizedAccessException || e is System.IO.IOException)
                return new LauncherException(ErrorCode.Io, "err_io", e.GetType().Name + ": " + e.Message,
                                             e, e.Message);

            // Anything else becomes Internal. The exception type and message go only into the
            // detail, because the user text has no placeholder.
            return new LauncherException(ErrorCode.Internal, "err_internal", e.GetType().Name + ": " + e.Message, e);
        }
    }
}
