/*
 * Defines the JSON shapes the update flow reads: an update-check reply, the single-channel version
 * manifest, the multi-channel v2 manifest with per-channel data and an optional rollout gate, and
 * a normalized manifest built from either. Installer and checksum URLs may appear as flat fields
 * or nested under assets.msi. The resolve methods on both manifest shapes read the flat field
 * first and fall back to the nested one. ResolvedManifest can be turned back into the v1 shape for
 * code that only accepts that form.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElneZo.SupportAssist.Core.Update;

/// <summary>GET /api/supportassist/update-check?channel=stable|beta</summary>
public sealed class UpdateCheckResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

public sealed class MsiAssets
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("sha256Url")]
    public string? Sha256Url { get; set; }
}

public sealed class AssetsWrapper
{
    [JsonPropertyName("msi")]
    public MsiAssets? Msi { get; set; }
}

/// <summary>Rollout gate. Omitted means full rollout.</summary>
public sealed class RolloutConfig
{
    /// <summary>
    /// RolloutDecider clamps this to 0..100; 0 admits no machine, and 100 or more admits all
    /// machines.
    /// </summary>
    [JsonPropertyName("percentage")]
    public int Percentage { get; set; }

    /// <summary>
    /// When this is absent, the decider hashes with a fixed default text, so every manifest without
    /// a seed puts a given machine in the same bucket.
    /// </summary>
    [JsonPropertyName("seed")]
    public string? Seed { get; set; }
}

/// <summary>One release channel inside version.json v2.</summary>
public sealed class ChannelData
{
    [JsonPropertyName("latestVersion")]
    public string? LatestVersion { get; set; }

    [JsonPropertyName("minSupportedVersion")]
    public string? MinSupportedVersion { get; set; }

    [JsonPropertyName("msiUrl")]
    public string? MsiUrl { get; set; }

    [JsonPropertyName("msiSha256Url")]
    public string? MsiSha256Url { get; set; }

    [JsonPropertyName("assets")]
    public AssetsWrapper? Assets { get; set; }

    [JsonPropertyName("releaseNotes")]
    public string? ReleaseNotes { get; set; }

    [JsonPropertyName("notesUrl")]
    public string? NotesUrl { get; set; }

    /// <summary>
    /// A flat URL that is empty or only whitespace counts as absent. For example, msiUrl " " with
    /// assets.msi.url set returns the trimmed nested URL; null comes back only when both are
    /// missing.
    /// </summary>
    public string? ResolveMsiUrl()
    {
        var flat = (MsiUrl ?? "").Trim();
        return flat.Length > 0 ? flat : Assets?.Msi?.Url?.Trim();
    }

    /// <summary>
    /// Same precedence as ResolveMsiUrl, applied to the checksum URL.
    /// </summary>
    public string? ResolveMsiSha256Url()
    {
        var flat = (MsiSha256Url ?? "").Trim();
        return flat.Length > 0 ? flat : Assets?.Msi?.Sha256Url?.Trim();
    }
}

/// <summary>Version manifest v2 — multi-channel with optional staged rollout.</summary>
public sealed class VersionManifestV2
{
    [JsonPropertyName("manifestVersion")]
    public int ManifestVersion { get; set; }

    [JsonPropertyName("criticalSecurityUpdate")]
    public bool CriticalSecurityUpdate { get; set; }

    [JsonPropertyName("minSupportedVersion")]
    public string? MinSupportedVersion { get; set; }

    /// <summary>
    /// Keyed by channel name; this is null when the JSON omits it.
    /// </summary>
    [JsonPropertyName("channels")]
    public Dictionary<string, ChannelData>? Channels { get; set; }

    [JsonPropertyName("rollout")]
    public RolloutConfig? Rollout { get; set; }
}

/// <summary>Normalized manifest used by <see cref="UpdateService"/> after v1/v2 parsing.</summary>
public sealed class ResolvedManifest
{
    public string LatestVersion { get; }

    public string? MinSupportedVersion { get; }

    public string MsiUrl { get; }

    public string ShaUrl { get; }

    public string? ReleaseNotes { get; }

    public string? NotesUrl { get; }

    public RolloutConfig? Rollout { get; }

    public bool CriticalSecurityUpdate { get; }

    public int ManifestVersion { get; }

    public ResolvedManifest(
        string latestVersion,
        string? minSupportedVersion,
        string msiUrl,
        string shaUrl,
        string? releaseNotes,
        string? notesUrl,
        RolloutConfig? rollout,
        bool criticalSecurityUpdate,
        int manifestVersion)
    {
        // Required strings are turned from null into empty text, so readers never see null there,
        // while optional fields keep null.
        LatestVersion = latestVersion ?? "";
        MinSupportedVersion = minSupportedVersion;
        MsiUrl = msiUrl ?? "";
        ShaUrl = shaUrl ?? "";
        ReleaseNotes = releaseNotes;
        NotesUrl = notesUrl;
        Rollout = rollout;
        CriticalSecurityUpdate = criticalSecurityUpdate;
        ManifestVersion = manifestVersion;
    }

    /// <summary>Legacy v1 shape for hash/minimum helpers.</summary>
    public VersionManifest ToVersionManifest()
    {
        // Fills both the flat URLs and the nested assets.msi copy, so either resolution path on
        // the result yields the same values.
        return new VersionManifest
        {
            LatestVersion = LatestVersion,
            MinSupportedVersion = MinSupportedVersion,
            MsiUrl = MsiUrl,
            MsiSha256Url = ShaUrl,
            ReleaseNotes = ReleaseNotes,
            NotesUrl = NotesUrl,
            Assets = new AssetsWrapper { Msi = new MsiAssets { Url = MsiUrl, Sha256Url = ShaUrl } },
        };
    }
}

/// <summary>GET /api/supportassist/version.json</summary>
public sealed class VersionManifest
{
    [JsonPropertyName("product")]
    public string? Product { get; set; }

    [JsonPropertyName("channel")]
    public string? Channel { get; set; }

    [JsonPropertyName("latestVersion")]
    public string? LatestVersion { get; set; }

    /// <summary>
    /// Kept as raw text; nothing here parses it as a date.
    /// </summary>
    [JsonPropertyName("releasedUtc")]
    public string? ReleasedUtc { get; set; }

    [JsonPropertyName("msiUrl")]
    public string? MsiUrl { get; set; }

    [JsonPropertyName("msiSha256Url")]
    public string? MsiSha256Url { get; set; }

    [JsonPropertyName("assets")]
    public AssetsWrapper? Assets { get; set; }

    [JsonPropertyName("minSupportedVersion")]
    public string? MinSupportedVersion { get; set; }

    [JsonPropertyName("notesUrl")]
    public string? NotesUrl { get; set; }

    [JsonPropertyName("releaseNotes")]
    public string? ReleaseNotes { get; set; }

    /// <summary>
    /// The trimmed flat msiUrl wins when it is non-blank; otherwise the trimmed nested assets URL
    /// or null is returned.
    /// </summary>
    public string? ResolveMsiUrl()
    {
        var flat = (MsiUrl ?? "").Trim();
        if (flat.Length > 0)
        {
            return flat;
        }

        return Assets?.Msi?.Url?.Trim();
    }

    public string? ResolveMsiSha256Url()
    {
        var flat = (MsiSha256Url ?? "").Trim();
        if (flat.Length > 0)
        {
            return flat;
        }

        return Assets?.Msi?.Sha256Url?.Trim();
    }
}
