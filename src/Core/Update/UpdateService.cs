/*
 * Checks a channel manifest for a newer version, downloads and hash-checks the MSI installer,
 * launches msiexec, and can relaunch a recorded installer to roll back. CheckForUpdatesAsync first
 * lets the rollback manager confirm a pending install. It then fetches and parses the manifest for
 * the selected channel and derives the available and required flags. The VersionManifest it
 * returns is what DownloadVerifyAndLaunchInstallerAsync takes. Before starting msiexec, the
 * install path records the running version's installer and the pending target with the rollback
 * manager, so a later check can confirm the install. Manifest, download and install failures come
 * back as result values with messages, and outcomes are logged and sent as telemetry events.
 */
using System.Diagnostics;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Core.Update;

/// <summary>
/// Update pipeline: manifest check with staged rollout, MSI download with SHA-256 check, msiexec
/// launch, and rollback to the last confirmed installer.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Default path handed to ResolveUri next to the manifest's MSI URL. The hash file's default is
    /// this path plus ".sha256", and its file name is the fallback local name.
    /// </summary>
    private const string DefaultMsiPath = "/downloads/supportassist/ElneZo.SupportAssist.Installer.msi";

    private readonly Logger _logger;
    private readonly EnvironmentResolver _environment;
    private readonly ChannelSelector _channelSelector;
    private readonly DownloadHelper _download;
    private readonly RollbackManager _rollback;
    private readonly RolloutDecider _rollout;
    private readonly TelemetryClient _telemetry;

    /// <summary>
    /// All helpers are built here from config and logger rather than passed in.
    /// </summary>
    public UpdateService(IConfiguration config, Logger logger)
    {
        Guard.NotNull(config, nameof(config));
        _logger = Guard.NotNull(logger, nameof(logger));
        _environment = new EnvironmentResolver(config, logger);
        _channelSelector = new ChannelSelector(config);
        _download = new DownloadHelper(new HttpClient());
        _rollback = new RollbackManager(logger);
        _rollout = new RolloutDecider(new MachineIdentityProvider());
        _telemetry = new TelemetryClient(config, logger);
    }

    /// <summary>
    /// Entry point for both automatic and manual checks. userInitiated only decides whether the
    /// staged rollout may hold back an optional update, and sendTelemetry only controls the
    /// update_check event.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(string currentVersion, bool userInitiated, CancellationToken ct, bool sendTelemetry)
    {
        // A pending install whose target version is now running is confirmed, keeping its MSI for rollback.
        _rollback.ConfirmPendingInstallIfMatching(currentVersion);
        var channel = _channelSelector.GetChannel();
        var result = await CheckCoreAsync(currentVersion, channel, userInitiated, ct).ConfigureAwait(false);
        _logger.Info($"update_check ok={result.Ok} available={result.UpdateAvailable} required={result.UpdateRequired} message={result.Message}");
        if (sendTelemetry)
        {
            _telemetry.Fire("update_check", new
            {
                currentVersion,
                latestVersion = result.LatestVersion,
                channel,
                userInitiated,
                ok = result.Ok,
                updateAvailable = result.UpdateAvailable,
                updateRequired = result.UpdateRequired
            });
        }
        return result;
    }

    /// <summary>
    /// Returns Ok=false for a non-200 manifest, any thrown exception and an unusable manifest. In
    /// those results the latest version is an empty string, both flags are false and the manifest
    /// is null.
    /// </summary>
    private async Task<UpdateCheckResult> CheckCoreAsync(string currentVersion, string channel, bool userInitiated, CancellationToken ct)
    {
        ResolvedManifest? resolved;
        try
        {
            var uri = _environment.ResolveManifestUri(channel);
            var (json, status, _) = await _download.DownloadStringWithRetryAsync(uri, ct).ConfigureAwait(false);
            if (status != 200)
                return new UpdateCheckResult(false, $"Update check failed: manifest returned HTTP {status}.", currentVersion, "", false, false, null);
            // Parse returns null for a manifest it cannot use; that case is handled after the try
            // so it gets its own message.
            resolved = ManifestParser.Parse(json, channel);
        }
        catch (Exception ex)
        {
            _logger.Error("update_check_failed", ex);
            return new UpdateCheckResult(false, "Update check failed: " + ex.Message, currentVersion, "", false, false, null);
        }

        if (resolved == null)
            return new UpdateCheckResult(false, "Update check failed: invalid manifest.", currentVersion, "", false, false, null);

        var latest = resolved.LatestVersion;
        // Example: latest 1.4.0 against current 1.3.9 compares as 1, so available is true. An
        // equal or lower latest gives false, so an older listed version is never offered.
        var available = CompareVersions(latest, currentVersion) > 0;
        var required = available
            && (resolved.CriticalSecurityUpdate
                || (!string.IsNullOrWhiteSpace(resolved.MinSupportedVersion) && CompareVersions(currentVersion, resolved.MinSupportedVersion) < 0));
        // A rollout-held result still carries this manifest but with available false, so
        // MainWindow, which keeps the manifest only when available, hides its install button.
        var manifest = resolved.ToVersionManifest();

        // Staged rollout gates only optional updates found by automatic checks.
        if (available && !required && !userInitiated && !_rollout.IsInRollout(resolved.Rollout))
            return new UpdateCheckResult(true, $"Version {latest} is rolling out gradually; it is not offered to this device yet.", currentVersion, latest, false, false, manifest);

        // The required message takes precedence over the available one. The up-to-date text names
        // currentVersion, which also covers a manifest listing an older version.
        var message = required ? $"Update required: version {latest} must be installed."
            : available ? $"Update available: version {latest}."
            : $"You are up to date (version {currentVersion}).";
        return new UpdateCheckResult(true, message, currentVersion, latest, available, required, manifest);
    }

    /// <summary>
    /// The MSI is launched only after a hash file is fetched with HTTP 200, parses as SHA-256 and
    /// matches the downloaded file ignoring case. Any exception becomes a failed result. The third
    /// value tells the caller whether a rollback installer is on record.
    /// </summary>
    public async Task<(bool Ok, string Message, bool RollbackAvailable)> DownloadVerifyAndLaunchInstallerAsync(VersionManifest manifest, CancellationToken ct)
    {
        Guard.NotNull(manifest, nameof(manifest));
        var latest = manifest.LatestVersion ?? "";
        try
        {
            var msiUri = _environment.ResolveUri(manifest.ResolveMsiUrl() ?? "", DefaultMsiPath);
            var shaUri = _environment.ResolveUri(manifest.ResolveMsiSha256Url() ?? "", DefaultMsiPath + ".sha256");

            var (shaText, shaStatus, _) = await _download.DownloadStringWithRetryAsync(shaUri, ct).ConfigureAwait(false);
            // Both a non-200 status and text that ParseSha256FromText rejects give null here, so
            // both end in sha_missing before the MSI is downloaded.
            var expected = shaStatus == 200 ? Sha256Helper.ParseSha256FromText(shaText) : null;
            if (expected == null)
                return Failed(latest, "sha_missing", $"Update failed: no valid SHA-256 hash at {shaUri} (HTTP {shaStatus}).");

            // The name comes from the URL's path, without any query string. A path ending in '/'
            // gives an empty name, so the default MSI file name is used instead.
            var fileName = Path.GetFileName(msiUri.LocalPath);
            if (string.IsNullOrWhiteSpace(fileName)) fileName = Path.GetFileName(DefaultMsiPath);
            var msiPath = Path.Combine(Path.GetTempPath(), "ElneZo.SupportAssist", "update", fileName);
            await _download.DownloadToFileAsync(msiUri, msiPath, ct).ConfigureAwait(false);

            var actual = await Sha256Helper.ComputeFileSha256HexAsync(msiPath, ct).ConfigureAwait(false);
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            {
                // The mismatching file is deleted so no unverified MSI is left at msiPath.
                File.Delete(msiPath);
                return Failed(latest, "sha_mismatch", $"Update failed: SHA-256 mismatch (expected {expected}, got {actual}). The installer was not started.");
            }

            // The running version's installer is recorded for rollback, and the pending target
            // saved, before msiexec starts. The next CheckForUpdatesAsync uses the pending record
            // to confirm the install.
            _rollback.PrepareBeforeInstall(VersionUtil.GetAppVersion(), msiPath);
            _rollback.SetPendingInstall(latest, expected);
            StartMsiexec(msiPath);
            _logger.Info($"update_installer_launched version={latest} path={msiPath}");
            _telemetry.Fire("update_install_launched", new { latestVersion = latest });
            // Success means msiexec was started, not that the installation finished.
            return (true, $"Installer for version {latest} started.", HasRollbackInstaller());
        }
        catch (Exception ex)
        {
            _logger.Error("update_install_failed", ex);
            return Failed(latest, "exception", "Update failed: " + ex.Message);
        }
    }

    public (string? Version, string? MsiPath) GetRollbackData() => _rollback.GetRollbackData();

    /// <summary>
    /// Uses whatever installer the rollback manager has recorded. A null path means no rollback is
    /// on record, and an exception from starting msiexec becomes a failed result.
    /// </summary>
    public (bool Ok, string Message) TryLaunchRollbackInstaller()
    {
        var (version, msiPath) = _rollback.GetRollbackData();
        if (msiPath == null)
            return (false, "No rollback installer is available.");
        try
        {
            StartMsiexec(msiPath);
            _logger.Info($"update_rollback_launched version={version}");
            return (true, $"Rollback to version {version} started.");
        }
        catch (Exception ex)
        {
            _logger.Error("update_rollback_failed", ex);
            return (false, "Rollback failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Shared failure exit for the install path. It fires update_install_failed with a short reason
    /// code (sha_missing, sha_mismatch or exception) and still reports whether a rollback is
    /// possible.
    /// </summary>
    private (bool Ok, string Message, bool RollbackAvailable) Failed(string latest, string reason, string message)
    {
        _logger.Warn("update_install_failed", message);
        _telemetry.Fire("update_install_failed", new { latestVersion = latest, reason });
        return (false, message, HasRollbackInstaller());
    }

    private bool HasRollbackInstaller() => _rollback.GetRollbackData().MsiPath != null;

    private static void StartMsiexec(string msiPath)
    {
        // Windows Installer lives in System32; elsewhere the msiexec found on PATH is used.
        var exe = OperatingSystem.IsWindows() ? Path.Combine(Environment.SystemDirectory, "msiexec.exe") : "msiexec";
        // Only the Process object is disposed; msiexec keeps running and is not waited on.
        using var process = Process.Start(new ProcessStartInfo(exe, $"/i \"{msiPath}\"") { UseShellExecute = false });
    }

    /// <summary>
    /// Numeric comparison with any "-suffix" or "+metadata" dropped; an unreadable version counts as 0.0.0.0.
    /// </summary>
    private static int CompareVersions(string? a, string? b) => ParseVersion(a).CompareTo(ParseVersion(b));

    /// <summary>
    /// Example: "2.1.0-beta+7" is cut at '-' to "2.1.0" and becomes 2.1.0.0. A single number such
    /// as "2", or an empty string, fails TryParse and becomes 0.0.0.0.
    /// </summary>
    private static Version ParseVersion(string? value)
    {
        var v = (value ?? "").Trim();
        var cut = v.IndexOfAny(new[] { '-', '+' });
        if (cut >= 0) v = v[..cut];
        if (!Version.TryParse(v, out var p)) return new Version(0, 0, 0, 0);
        // Missing parts count as 0, so "1.2" equals "1.2.0.0".
        return new Version(p.Major, p.Minor, Math.Max(p.Build, 0), Math.Max(p.Revision, 0));
    }
}
