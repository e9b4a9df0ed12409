/*
 * Checks return URLs against an allowlist read once from configuration: the URL must be absolute,
 * HTTPS and at most 2048 characters, with its host and path prefix in the configured lists. Either
 * list left empty or unset turns that check off, so with no configuration any HTTPS URL passes.
 */
using Microsoft.Extensions.Configuration;

namespace ElneZo.SupportAssist.Core.UrlProtocol;

public sealed class ReturnUrlValidator
{
    /// <summary>
    /// Hosts compare case-insensitively; every entry in both lists is trimmed, and blank entries
    /// are skipped.
    /// </summary>
    private readonly HashSet<string> _allowedHosts;
    private readonly List<string> _allowedPrefixes;

    public ReturnUrlValidator(IConfiguration config)
    {
        _allowedHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var h in config.GetSection("SupportAssist:ReturnUrlAllowlist:Hosts").Get<string[]>() ?? Array.Empty<string>())
        {
            var t = (h ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(t)) _allowedHosts.Add(t);
        }

        _allowedPrefixes = new List<string>();
        foreach (var p in config.GetSection("SupportAssist:ReturnUrlAllowlist:PathPrefixes").Get<string[]>() ?? Array.Empty<string>())
        {
            var t = (p ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(t)) _allowedPrefixes.Add(t);
        }
    }

    /// <summary>
    /// Checks run in order, and the first failure sets errorCode; parsed is set only on success,
    /// and blank input yields "invalid_return_url".
    /// </summary>
    public bool TryValidate(string returnUrl, out Uri? parsed, out string errorCode)
    {
        parsed = null;
        errorCode = "invalid_return_url";

        if (string.IsNullOrWhiteSpace(returnUrl))
        {
            return false;
        }

        if (returnUrl.Length > 2048)
        {
            errorCode = "return_url_too_long";
            return false;
        }

        if (!Uri.TryCreate(returnUrl, UriKind.Absolute, out var uri))
        {
            errorCode = "return_url_not_absolute";
            return false;
        }

        if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
        {
            errorCode = "return_url_not_https";
            return false;
        }

        if (_allowedHosts.Count > 0 && !_allowedHosts.Contains(uri.Host))
        {
            errorCode = "return_url_host_not_allowed";
            return false;
        }

        var path = uri.AbsolutePath ?? "/";
        if (_allowedPrefixes.Count > 0)
        {
            // Prefixes are compared case-insensitively against the start of the escaped
            // AbsolutePath, and the query is not considered. Because it is a plain prefix test,
            // "/support" also admits "/supportx"; a trailing slash in the prefix requires a
            // segment boundary.
            var allowed = _allowedPrefixes.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase));
            if (!allowed)
            {
                errorCode = "return_url_path_not_allowed";
                return false;
            }
        }

        parsed = uri;
        errorCode = "";
        return true;
    }
}
