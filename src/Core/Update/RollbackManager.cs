/*
 * Keeps an MSI and a version record on disk so an update can be undone, using a two-phase
 * handshake that spans an app restart. Before installing, PrepareBeforeInstall caches the
 * downloaded MSI and SetPendingInstall writes a pending record holding the target version and the
 * expected hash. On a later launch, ConfirmPendingInstallIfMatching checks both against the
 * running version and the cached file. It then has StoreAfterSuccessfulInstall promote the MSI to
 * the rollback slot and write rollback.json. All files live in one folder under the machine-wide
 * application data directory, and each method logs and swallows its own exceptions.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Core.Update;

public sealed class RollbackManager
{
    /// <summary>
    /// Path of rollback.json, the record that GetRollbackData reads and ClearRollback deletes.
    /// </summary>
    private readonly string _rollbackPath;
    private readonly string _rollbackDir;
    private readonly Logger? _logger;

    /// <summary>Installer copied before an install; promoted to the rollback MSI once the install is confirmed.</summary>
    private const string InstallerMsiName = "ElneZo.SupportAssist.Installer.msi";
    /// <summary>
    /// Promoted copy of the installer; rollback.json points at this file.
    /// </summary>
    private const string RollbackMsiName = "ElneZo.SupportAssist.rollback.msi";
    /// <summary>
    /// Pending record written before an install and removed only after a successful confirmation.
    /// </summary>
    private const string PendingFileName = "pending_install.json";

    public RollbackManager(Logger? logger = null)
    {
        _logger = logger;
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        _rollbackDir = Path.Combine(programData, "ElneZo", "SupportAssist", "rollback");
        _rollbackPath = Path.Combine(_rollbackDir, "rollback.json");
    }

    /// <summary>Copy the downloaded MSI to the rollback installer path so a failed install can be uninstalled and reinstalled.</summary>
    public string? PrepareBeforeInstall(string currentVersion, string downloadedMsiPath)
    {
        try
        {
            // Returns null without logging when the download is missing, so callers get null both
            // here and on a failed copy.
            if (!File.Exists(downloadedMsiPath)) return null;
            Directory.CreateDirectory(_rollbackDir);
            var installerPath = Path.Combine(_rollbackDir, InstallerMsiName);
            // Overwrites the installer left by any earlier attempt, so only the most recent
            // download is kept.
            File.Copy(downloadedMsiPath, installerPath, overwrite: true);
            _logger?.Info("rollback_prepared installerPath=" + installerPath);
            return installerPath;
        }
        catch (Exception ex)
        {
            _logger?.Info("rollback_prepare_failed error=" + ex.Message);
            return null;
        }
    }

    /// <summary>Record that an install is pending; agent will confirm on next launch if version matches.</summary>
    public void SetPendingInstall(string targetVersion, string expectedSha)
    {
        try
        {
            Directory.CreateDirectory(_rollbackDir);
            var path = Path.Combine(_rollbackDir, PendingFileName);
            // The "o" format writes a round-trip ISO 8601 UTC timestamp.
            var pending = new PendingInstallData
            {
                TargetVersion = targetVersion,
                InstallerSha = expectedSha,
                StoredAtUtc = DateTime.UtcNow.ToString("o")
            };
            // Replaces any previous pending record, so only the latest install is tracked.
            File.WriteAllText(path, JsonSerializer.Serialize(pending, JsonUtil.SerializerOptions));
            _logger?.Info("rollback_pending targetVersion=" + targetVersion);
        }
        catch (Exception ex)
        {
            _logger?.Info("rollback_pending_failed error=" + ex.Message);
        }
    }

    /// <summary>
    /// If current version matches pending target and the cached installer hash matches, store it as rollback data
    /// via <see cref="StoreAfterSuccessfulInstall"/> and remove the pending record.
    /// </summary>
    public bool ConfirmPendingInstallIfMatching(string currentAppVersion)
    {
        try
        {
            var pendingPath = Path.Combine(_rollbackDir, PendingFileName);
            if (!File.Exists(pendingPath)) return false;
            var json = File.ReadAllText(pendingPath);
            var pending = JsonSerializer.Deserialize<PendingInstallData>(json, JsonUtil.SerializerOptions);
            if (pending == null || string.IsNullOrWhiteSpace(pending.TargetVersion))
                return false;
            // Trimmed, case-insensitive exact match: "1.4.0 " matches "1.4.0", but "1.4" does not
            // match "1.4.0". A mismatch leaves the pending record in place for a later launch.
            if (!string.Equals(pending.TargetVersion?.Trim(), currentAppVersion?.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
            var installerPath = Path.Combine(_rollbackDir, InstallerMsiName);
            if (!File.Exists(installerPath)) return false;
            // A blank stored hash skips verification, so confirmation then rests on the version
            // alone.
            if (!string.IsNullOrWhiteSpace(pending.InstallerSha))
            {
                // Blocks on the async hash of the cached installer. The stored value is trimmed
                // and compared without regard to case, so upper- and lowercase hex both match.
                var actualSha = Sha256Helper.ComputeFileSha256HexAsync(installerPath, CancellationToken.None).GetAwaiter().GetResult();
                if (!string.Equals(pending.InstallerSha.Trim(), actualSha, StringComparison.OrdinalIgnoreCase))
                {
                    _logger?.Info("rollback_confirm_sha_mismatch expected=" + pending.InstallerSha + " actual=" + actualSha);
                    return false;
                }
            }

            StoreAfterSuccessfulInstall(pending.TargetVersion ?? "", installerPath);
            // Deleted only after storing, so any throw before this point leaves the pending record
            // for another try.
            File.Delete(pendingPath);

            _logger?.Info("rollback_confirmed version=" + pending.TargetVersion);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.Info("rollback_confirm_failed error=" + ex.Message);
            return false;
        }
    }

    /// <summary>Store rollback data after successful update: copies the MSI to the rollback slot and records its version.</summary>
    public void StoreAfterSuccessfulInstall(string installedVersion, string msiPath)
    {
        try
        {
            Directory.CreateDirectory(_rollbackDir);
            var rollbackMsiPath = Path.Combine(_rollbackDir, RollbackMsiName);
            // When the source MSI is missing, the copy is skipped but rollback.json is still
            // written pointing at the rollback slot, whose file may be absent or left from an
            // earlier install.
            if (File.Exists(msiPath))
                File.Copy(msiPath, rollbackMsiPath, overwrite: true);

            var data = new RollbackData { Version = installedVersion, MsiPath = rollbackMsiPath, StoredAtUtc = DateTime.UtcNow.ToString("o") };
            var json = JsonSerializer.Serialize(data, JsonUtil.SerializerOptions);
            File.WriteAllText(_rollbackPath, json);
            _logger?.Info("rollback_stored version=" + installedVersion);
        }
        catch (Exception ex)
        {
            _logger?.Info("rollback_store_failed error=" + ex.Message);
        }
    }

    /// <summary>Get rollback version and MSI path. Returns (null, null) if none; MsiPath is null if the MSI is missing (reinstall not possible).</summary>
    public (string? Version, string? MsiPath) GetRollbackData()
    {
        try
        {
            if (!File.Exists(_rollbackPath)) return (null, null);
            var json = File.ReadAllText(_rollbackPath);
            var data = JsonSerializer.Deserialize<RollbackData>(json, JsonUtil.SerializerOptions);
            if (data == null)
                return (null, null);

            var path = data.MsiPath?.Trim();
            // The recorded path must still exist. Otherwise the version is returned with a null
            // path, so callers can tell that a reinstall is not possible.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                return (data.Version, path);

            return (data.Version, null);
        }
        catch
        {
            // Unreadable or malformed JSON is treated the same as having no record.
            return (null, null);
        }
    }

    public void ClearRollback()
    {
        try
        {
            // Only the record is removed; the rollback MSI and any pending record stay on disk.
            if (File.Exists(_rollbackPath))
            {
                File.Delete(_rollbackPath);
                _logger?.Info("rollback_cleared");
            }
        }
        catch (Exception ex)
        {
            _logger?.Info("rollback_clear_failed error=" + ex.Message);
        }
    }

    /// <summary>
    /// Serialized to pending_install.json with JsonUtil.SerializerOptions, and read back with the
    /// same options.
    /// </summary>
    private sealed class PendingInstallData
    {
        public string? TargetVersion { get; set; }
        public string? InstallerSha { get; set; }
        public string? StoredAtUtc { get; set; }
    }

    /// <summary>
    /// Serialized to rollback.json. MsiPath holds the absolute rollback-slot path that
    /// StoreAfterSuccessfulInstall writes.
    /// </summary>
    private sealed class RollbackData
    {
        public string? Version { get; set; }
        public string? MsiPath { get; set; }
        public string? StoredAtUtc { get; set; }
    }
}
