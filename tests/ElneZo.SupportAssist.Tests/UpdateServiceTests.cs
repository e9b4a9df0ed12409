/*
 * Exercises UpdateService against manifests and installers written into a per-test folder of the
 * panel's downloads, so tests never read each other's files. A check decides from manifest,
 * channel, rollout and who started it whether an update is available or required. Installing
 * downloads the MSI, compares it with the published hash, starts msiexec without waiting and
 * records a pending install. The next check, run on the new version, confirms that install and
 * turns the MSI into rollback data. msiexec calls are read back from the file named by
 * MSIEXEC_LOG.
 */
using System.Security.Cryptography;
using System.Text;
using ElneZo.SupportAssist.Core.Update;
using ElneZo.SupportAssist.Core.Util;
using Microsoft.Extensions.Configuration;

namespace ElneZo.SupportAssist.Tests;

/// <summary>
/// UpdateService as App builds it, against manifests and installers served by the panel stand-in.
/// The rollback folder is shared machine state: each test starts and ends with it removed.
/// </summary>
public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// This folder sits under common application data, outside the per-test site folder;
    /// pending_install.json and the kept MSI appear here.
    /// </summary>
    private static readonly string RollbackDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElneZo", "SupportAssist", "rollback");

    /// <summary>
    /// Each test instance gets a new folder name; Service points ProdBaseUrl at it, so only
    /// manifests Put by this test are read.
    /// </summary>
    private readonly string _site = Guid.NewGuid().ToString("N");
    private readonly string _msiexecLog = TestSupport.Env("MSIEXEC_LOG");

    /// <summary>
    /// The constructor runs the same cleanup as Dispose, so no test starts with a rollback folder
    /// left by an earlier run.
    /// </summary>
    public UpdateServiceTests() => Dispose();

    public void Dispose()
    {
        if (Directory.Exists(RollbackDir)) Directory.Delete(RollbackDir, recursive: true);
        // Two levels up from rollback is the ElneZo folder, which is removed only when no file
        // remains anywhere beneath it.
        var top = Path.GetDirectoryName(Path.GetDirectoryName(RollbackDir))!;
        if (Directory.Exists(top) && !Directory.EnumerateFileSystemEntries(top, "*", SearchOption.AllDirectories).Any(File.Exists))
            Directory.Delete(top, recursive: true);
    }

    /// <summary>Writes a file under this test's own site folder of the stand-in's downloads.</summary>
    private void Put(string path, string content)
    {
        var full = Path.Combine(TestSupport.Env("PANEL_DOWNLOADS"), _site, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
    }

    /// <summary>
    /// The site base is prepended so that extra pairs, coming later, can still override it, and it
    /// replaces the ProdBaseUrl that PanelConfig sets first.
    /// </summary>
    private UpdateService Service(params (string, string?)[] extra) => new(
        TestSupport.PanelConfig(extra.Prepend(("Update:ProdBaseUrl", $"{TestSupport.PanelUrl}/downloads/{_site}/")).ToArray()), new Logger());

    /// <summary>
    /// A null minimum is written as JSON null, so the key is always present; the installer URLs are
    /// relative and resolve under the site base.
    /// </summary>
    private static string V1(string latest, string? min = null) =>
        $$"""{"latestVersion":"{{latest}}","minSupportedVersion":{{(min == null ? "null" : $"\"{min}\"")}},"msiUrl":"files/app.msi","msiSha256Url":"files/app.msi.sha256"}""";

    private static string V2(int rollout, bool critical) => $$"""
        {"manifestVersion":2,"criticalSecurityUpdate":{{(critical ? "true" : "false")}},"rollout":{"percentage":{{rollout}}},
         "channels":{"stable":{"latestVersion":"1.2.0","msiUrl":"s.msi","msiSha256Url":"s.sha256"},
                     "beta":{"latestVersion":"1.3.0-beta.1","minSupportedVersion":"1.1.0","msiUrl":"b.msi","msiSha256Url":"b.sha256"} } }
        """;

    private const string StableManifest = "downloads/supportassist/stable/version.json";

    private static Task<UpdateCheckResult> Check(UpdateService svc, string current, bool userInitiated = true) =>
        svc.CheckForUpdatesAsync(current, userInitiated, CancellationToken.None, false);

    private string[] MsiexecCalls() => File.Exists(_msiexecLog) ? File.ReadAllLines(_msiexecLog) : Array.Empty<string>();

    /// <summary>msiexec is started, not awaited: waits for the stand-in to record call number count + 1.</summary>
    private async Task<string> NextMsiexecCall(int count)
    {
        // Polls at most 100 times, 50 ms apart, about 5 seconds in all, before reading the entry
        // at index count.
        for (var i = 0; i < 100 && MsiexecCalls().Length <= count; i++) await Task.Delay(50);
        return MsiexecCalls()[count];
    }

    /// <summary>Publishes an installer with its .sha256 file; a wrong hash can be published instead.</summary>
    private void PublishInstaller(string content, bool wrongHash = false)
    {
        Put("files/app.msi", content);
        // The hash file uses the sha256sum layout: lowercase hex, two spaces, a file name. With
        // wrongHash, the hash is taken over content plus "x", so the download never matches it.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(wrongHash ? content + "x" : content))).ToLowerInvariant();
        Put("files/app.msi.sha256", hash + "  app.msi\n");
    }

    [Fact]
    public async Task Newer_version_is_available_and_equal_version_is_up_to_date()
    {
        Put(StableManifest, V1("1.2.0", "1.0.0"));
        // 1.1.9 is below 1.2.0 but not below the minimum 1.0.0, so the update is offered but not
        // required.
        var newer = await Check(Service(), "1.1.9");
        Assert.True(newer.Ok && newer.UpdateAvailable && !newer.UpdateRequired, newer.Message);
        Assert.Equal("1.2.0", newer.Manifest!.LatestVersion);

        // Build metadata after "+" is expected to be ignored, so 1.2.0+build.7 counts as 1.2.0.
        var same = await Check(Service(), "1.2.0+build.7");
        Assert.True(same.Ok);
        Assert.False(same.UpdateAvailable || same.UpdateRequired);
    }

    [Fact]
    public async Task Below_minimum_or_critical_update_is_required_and_ignores_rollout()
    {
        Put(StableManifest, V1("1.2.0", "1.1.0"));
        var belowMin = await Check(Service(), "1.0.5");
        Assert.True(belowMin.UpdateAvailable && belowMin.UpdateRequired);

        Put(StableManifest, V2(rollout: 0, critical: true));
        // The critical flag makes the update required even for an automatic check with a 0 percent
        // rollout.
        var critical = await Check(Service(), "1.1.9", userInitiated: false);
        Assert.True(critical.UpdateAvailable && critical.UpdateRequired, critical.Message);
    }

    [Fact]
    public async Task Missing_or_invalid_manifest_fails()
    {
        var missing = await Check(Service(), "1.0.0");
        Assert.False(missing.Ok);
        Assert.Contains("404", missing.Message);

        Put(StableManifest, """{"latestVersion":"2.0.0"}""");
        var invalid = await Check(Service(), "1.0.0");
        Assert.False(invalid.Ok);
        Assert.Contains("invalid manifest", invalid.Message);
    }

    [Fact]
    public async Task V2_manifest_uses_the_configured_channel_or_falls_back_to_stable()
    {
        Put("downloads/supportassist/beta/version.json", V2(100, false));
        var beta = await Check(Service(("Update:Channel", "beta")), "1.2.0");
        Assert.Equal("1.3.0-beta.1", beta.LatestVersion);
        Assert.True(beta.UpdateAvailable);

        Put("downloads/supportassist/dev/version.json", V2(100, false));
        // The version 2 channels have no dev entry, so the check falls back to stable's 1.2.0.
        var dev = await Check(Service(("Update:Channel", "dev")), "1.0.0");
        Assert.Equal("1.2.0", dev.LatestVersion);
    }

    [Fact]
    public async Task Zero_rollout_hides_an_optional_update_from_automatic_checks_only()
    {
        Put(StableManifest, V2(rollout: 0, critical: false));
        // An automatic check outside the rollout still reports Ok, with no update and a message
        // saying why; a user-started check offers it.
        var automatic = await Check(Service(), "1.1.0", userInitiated: false);
        Assert.True(automatic.Ok);
        Assert.False(automatic.UpdateAvailable);
        Assert.Contains("rolling out", automatic.Message);

        Assert.True((await Check(Service(), "1.1.0", userInitiated: true)).UpdateAvailable);
    }

    [Fact]
    public async Task Manifest_from_a_local_file_and_check_telemetry()
    {
        var file = Path.Combine(TestSupport.TempDir(), "version.json");
        // A random version lets this run's update_check line be told apart from lines earlier runs
        // left in the shared events file.
        var latest = $"7.{Random.Shared.Next(1000, 9999)}.0";
        File.WriteAllText(file, V1(latest));
        var result = await Service(("Update:VersionManifestPath", file))
            .CheckForUpdatesAsync("1.0.0", false, CancellationToken.None, sendTelemetry: true);
        Assert.True(result.UpdateAvailable, result.Message);

        Assert.NotNull(await TestSupport.WaitForEventAsync("\"update_check\"", latest));
    }

    [Fact]
    public async Task Verified_installer_is_launched_confirmed_and_kept_for_rollback()
    {
        Put(StableManifest, V1("1.2.0"));
        PublishInstaller("msi-1.2.0");
        var svc = Service();
        var check = await Check(svc, "1.1.0");
        var calls = MsiexecCalls().Length;

        var (ok, message, _) = await svc.DownloadVerifyAndLaunchInstallerAsync(check.Manifest!, CancellationToken.None);
        Assert.True(ok, message);
        var launch = await NextMsiexecCall(calls);
        // The recorded call is "/i " followed by the downloaded MSI's path, so launch[3..] is that
        // path.
        Assert.StartsWith("/i ", launch);
        Assert.Equal("msi-1.2.0", File.ReadAllText(launch[3..]));
        Assert.True(File.Exists(Path.Combine(RollbackDir, "pending_install.json")));
        Assert.Equal("msi-1.2.0", File.ReadAllText(Path.Combine(RollbackDir, "ElneZo.SupportAssist.Installer.msi")));
        // Right after launch the install is only pending, so no rollback version is reported yet.
        Assert.Null(svc.GetRollbackData().Version);

        // The next check runs the new version: the pending install is confirmed and its MSI kept.
        await Check(Service(), "1.2.0");
        // svc sees the confirmation made by another instance, so the rollback data lives in the
        // shared folder rather than in one service.
        var (version, msiPath) = svc.GetRollbackData();
        Assert.Equal("1.2.0", version);
        Assert.Equal("msi-1.2.0", File.ReadAllText(msiPath!));

        var rollback = svc.TryLaunchRollbackInstaller();
        Assert.True(rollback.Ok, rollback.Message);
        Assert.Equal($"/i {msiPath}", await NextMsiexecCall(calls + 1));
    }

    [Fact]
    public async Task Wrong_hash_launches_nothing_and_no_rollback_data_is_refused()
    {
        Put(StableManifest, V1("1.2.0"));
        PublishInstaller("msi-1.2.0", wrongHash: true);
        var svc = Service();
        var check = await Check(svc, "1.1.0");
        var before = MsiexecCalls().Length;

        var (ok, message, rollbackAvailable) = await svc.DownloadVerifyAndLaunchInstallerAsync(check.Manifest!, CancellationToken.None);
        Assert.False(ok);
        Assert.Contains("mismatch", message);
        Assert.False(rollbackAvailable);
        // msiexec is not awaited, so the test waits briefly before checking that no call was
        // recorded.
        await Task.Delay(300);
        Assert.Equal(before, MsiexecCalls().Length);
        // A failed hash check leaves no pending install, so there is nothing to confirm and no
        // installer to roll back to.
        Assert.False(File.Exists(Path.Combine(RollbackDir, "pending_install.json")));

        var rollback = svc.TryLaunchRollbackInstaller();
        Assert.False(rollback.Ok);
        Assert.Contains("No rollback installer", rollback.Message);
    }
}
