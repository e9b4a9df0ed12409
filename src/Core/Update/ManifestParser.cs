/*
 * Turns version.json text into one ResolvedManifest whatever its layout. Parse reads
 * manifestVersion from the raw JSON and sends version 2 to ParseV2 and everything else to ParseV1.
 * Each of those then deserializes the whole text into its own model type. Any exception from
 * parsing or deserializing, and any manifest lacking a latest version or one of the two resolved
 * installer values, gives null instead of a partial result.
 */
using System.Linq;
using System.Text.Json;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Core.Update;

/// <summary>
/// Parses version.json for both manifestVersion 1 (flat) and 2 (channels). Returns a single resolved form for the update pipeline.
/// </summary>
public static class ManifestParser
{
    /// <summary>
    /// Parse JSON and return resolved manifest for the given channel. For v1, channel is ignored. For v2, uses channel; falls back to "stable" if channel not found.
    /// </summary>
    public static ResolvedManifest? Parse(string json, string channel = "stable")
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only an integer 2 selects the channel layout; a missing field, 1, 3 or a non-integer
            // value all go to the flat parser.
            if (root.TryGetProperty("manifestVersion", out var mv) && mv.TryGetInt32(out var version) && version == 2)
                return ParseV2(json, channel);
            return ParseV1(json);
        }
        catch
        {
            return null;
        }
    }

    private static ResolvedManifest? ParseV1(string json)
    {
        var doc = JsonSerializer.Deserialize<VersionManifest>(json, JsonUtil.SerializerOptions);
        if (doc == null) return null;
        var msiUrl = doc.ResolveMsiUrl() ?? "";
        var msiSha = doc.ResolveMsiSha256Url() ?? "";
        var latestVersion = doc.LatestVersion ?? "";
        // May be null and is passed on unchecked, unlike the three required values tested below.
        var minVersion = doc.MinSupportedVersion;
        if (string.IsNullOrWhiteSpace(latestVersion) || string.IsNullOrWhiteSpace(msiUrl) || string.IsNullOrWhiteSpace(msiSha))
            return null;
        return new ResolvedManifest(
            latestVersion, minVersion, msiUrl, msiSha,
            doc.ReleaseNotes, doc.NotesUrl,
            rollout: null,
            criticalSecurityUpdate: false,
            manifestVersion: 1);
    }

    private static ResolvedManifest? ParseV2(string json, string channel)
    {
        var doc = JsonSerializer.Deserialize<VersionManifestV2>(json, JsonUtil.SerializerOptions);
        if (doc?.Channels == null || doc.Channels.Count == 0) return null;
        // Normalised before lookup, so for example "Beta " becomes "beta"; null means stable.
        var ch = (channel ?? "stable").Trim().ToLowerInvariant();
        if (!doc.Channels.TryGetValue(ch, out var data) || data == null)
        {
            // Fallback order is the requested channel, then stable, then the first entry the
            // dictionary enumerates.
            if (!doc.Channels.TryGetValue("stable", out data) || data == null)
                data = doc.Channels.Values.FirstOrDefault();
            if (data == null) return null;
        }
        var msiUrl = data.ResolveMsiUrl() ?? "";
        var msiSha = data.ResolveMsiSha256Url() ?? "";
        var latestVersion = data.LatestVersion ?? "";
        // The channel's own minimum wins; the top-level value applies only when the channel gives
        // none.
        var minVersion = data.MinSupportedVersion ?? doc.MinSupportedVersion;
        if (string.IsNullOrWhiteSpace(latestVersion) || string.IsNullOrWhiteSpace(msiUrl) || string.IsNullOrWhiteSpace(msiSha))
            return null;
        return new ResolvedManifest(
            latestVersion, minVersion, msiUrl, msiSha,
            data.ReleaseNotes, data.NotesUrl,
            rollout: doc.Rollout,
            criticalSecurityUpdate: doc.CriticalSecurityUpdate,
            manifestVersion: doc.ManifestVersion);
    }
}
