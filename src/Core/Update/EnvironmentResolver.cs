using Microsoft.Extensions.Configuration;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Core.Update;

/// <summary>
/// Resolves update channel (DEV / PROD) and derived base URL.
/// </summary>
public sealed class EnvironmentResolver
{
    private readonly IConfiguration _config;
    private readonly Logger? _logger;

    public EnvironmentResolver(IConfiguration config, Logger? logger = null)
    {
        _config = Guard.NotNull(config, nameof(config));
        _logger = logger;
    }

    public string GetChannel()
    {
        // Channel for manifest selection only. Do NOT use for base URL (site environment).
        return (_config["Update:Channel"] ?? "DEV").Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Site environment that selects the base URL (DEV or PROD).
    /// </summary>
    public string GetSiteEnvironment()
        => (_config["Update:SiteEnvironment"] ?? "PROD").Trim().ToUpperInvariant();

    /// <summary>
    /// Base URL: DEV → DevBaseUrl, else ProdBaseUrl.
    /// </summary>
    public Uri GetBaseUri()
    {
        return GetBaseUriForSiteEnvironment();
    }

    private Uri GetBaseUriForSiteEnvironment()
    {
        var env = GetSiteEnvironment();
        // Any value other than DEV, including typos, selects ProdBaseUrl.
        var raw = env == "DEV"
            ? (_config["Update:DevBaseUrl"] ?? "").Trim()
            : (_config["Update:ProdBaseUrl"] ?? "").Trim();
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
        {
            _logger?.Warn("update_base_uri_invalid", "Base URL empty or invalid for site environment " + env);
            // An empty or unparsable base URL falls back to a fixed placeholder host after a
            // warning rather than throwing.
            uri = new Uri("https://updates.example/", UriKind.Absolute);
        }

        if (env == "PROD" && string.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase))
        {
            _logger?.Warn("update_https_recommended", "PROD base URL should use HTTPS. http:// is not recommended.");
        }

        var basePath = uri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal) ? uri.AbsoluteUri : uri.AbsoluteUri + "/";
        var r = new Uri(basePath, UriKind.Absolute);
        _logger?.Info($"update_diag siteEnv={env} baseUri={r}");
        return r;
    }

    /// <summary>
    /// Resolve manifest URI for the configured channel: PROD or STABLE → stable, BETA → beta,
    /// otherwise dev. Explicit Update:VersionManifestPath overrides.
    /// </summary>
    public Uri ResolveManifestUri()
    {
        var channel = GetChannel() switch { "PROD" or "STABLE" => "stable", "BETA" => "beta", _ => "dev" };
        return ResolveManifestUri(channel);
    }

    public static string ResolveManifestPathForChannel(string channel)
    {
        // Unknown or null channel names map to the stable manifest path.
        var c = (channel ?? "stable").Trim().ToLowerInvariant();
        return c switch
        {
            "stable" => "/downloads/supportassist/stable/version.json",
            "beta" => "/downloads/supportassist/beta/version.json",
            "dev" => "/downloads/supportassist/dev/version.json",
            _ => "/downloads/supportassist/stable/version.json"
        };
    }

    public Uri ResolveManifestUri(string channel)
    {
        var explicitPath = (_config["Update:VersionManifestPath"] ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            // An explicit path bypasses channel selection entirely; ResolveUri accepts absolute
            // URLs, file paths or paths relative to the base URL.
            var uri = ResolveUri(explicitPath, "/downloads/supportassist/version.json");
            _logger?.Info($"update_diag siteEnv={GetSiteEnvironment()} channel={channel} manifestUri={uri} (explicit config)");
            return uri;
        }

        var manifestPath = ResolveManifestPathForChannel(channel);
        var baseUri = GetBaseUriForSiteEnvironment();

        var relative = manifestPath.TrimStart('/');
        var resolved = Uri.TryCreate(baseUri, relative, out var u) ? u : baseUri;
        _logger?.Info($"update_diag siteEnv={GetSiteEnvironment()} channel={channel} manifestUri={resolved}");
        return resolved;
    }

    /// <summary>
    /// Resolve a manifest/zip URL. Supports:
    /// - Absolute URL (https://...)
    /// - Windows file path (C:\... or \\server\share\...) for local testing
    /// - Relative path to the active site base (DEV/PROD)
    /// Config is e.g. Update:VersionManifestPath.
    /// </summary>
    public Uri ResolveUri(string raw, string fallbackRelativePath)
    {
        var value = (raw ?? "").Trim();
        if (string.IsNullOrWhiteSpace(value))
            value = fallbackRelativePath;

        // Hardening: if user accidentally configured a folder path, append default file name.
        if (value.EndsWith("/", StringComparison.Ordinal) || value.EndsWith("\\", StringComparison.Ordinal))
        {
            var fb = (fallbackRelativePath ?? "").Trim().TrimEnd('/', '\\');
            var fileName = fb.Contains('/') ? fb.Split('/')[^1] : fb;
            if (!string.IsNullOrWhiteSpace(fileName))
                value = value.TrimEnd('/', '\\') + "/" + fileName;
        }

        if (Uri.TryCreate(value, UriKind.Absolute, out var absolute))
            return absolute;

        // Windows / UNC paths (e.g. C:\\inetpub\\... or \\\\127.0.0.1\\www\\...)
        if (IsLikelyWindowsFilePath(value) && Uri.TryCreate(value, UriKind.Absolute, out var filePath))
            return filePath;

        Uri baseUri;
        try
        {
            baseUri = GetBaseUri();
        }
        catch (Exception ex)
        {
            try { _logger?.Warn("update_base_uri_invalid", ex.Message); } catch { }
            baseUri = new Uri("https://updates.example/", UriKind.Absolute);
        }

        // Relative values resolve against the site base URL; the leading slash is stripped for the
        // same reason as in ResolveManifestUri.
        if (Uri.TryCreate(baseUri, value.TrimStart('/'), out var relative))
            return relative;

        // Fallback
        try { _logger?.Warn("update_uri_invalid", $"Invalid update URI '{value}', falling back to '{fallbackRelativePath}'."); } catch { }
        var fbUri = (fallbackRelativePath ?? "").Trim().TrimStart('/');
        return Uri.TryCreate(baseUri, fbUri, out var fallback) ? fallback : baseUri;
    }

    private static bool IsLikelyWindowsFilePath(string v)
    {
        // Recognises UNC paths and drive-letter paths like "C:\" or "C:/"; needs at least three
        // characters.
        if (string.IsNullOrWhiteSpace(v)) return false;
        v = v.Trim();
        if (v.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        if (v.Length >= 3 && char.IsLetter(v[0]) && v[1] == ':' && (v[2] == '\\' || v[2] == '/')) return true;
        return false;
    }
}
