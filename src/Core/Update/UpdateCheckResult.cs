/*
 * Holds an update check's outcome: success flag, message, versions, update flags and an optional
 * manifest.
 */
namespace ElneZo.SupportAssist.Core.Update;

public sealed record UpdateCheckResult(
    bool Ok,
    string Message,
    string CurrentVersion,
    string LatestVersion,
    bool UpdateAvailable,
    bool UpdateRequired,
    VersionManifest? Manifest);
