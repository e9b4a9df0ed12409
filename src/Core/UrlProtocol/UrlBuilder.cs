/*
 * Reads and writes URL query strings. ParseQueryToMap turns a query into a case-insensitive
 * key/value map, GetQueryParam looks one name up in that map, and AddQueryParams merges new
 * parameters into an absolute URL's existing query and rebuilds it with every key and value
 * escaped.
 */
namespace ElneZo.SupportAssist.Core.UrlProtocol;

public sealed class UrlBuilder
{
    public string AddQueryParams(string baseUrl, IReadOnlyDictionary<string, string> parameters)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            throw new ArgumentException("baseUrl must be an absolute URL.", nameof(baseUrl));

        var builder = new UriBuilder(uri);

        var existing = ParseQueryToMap(builder.Query ?? string.Empty);
        foreach (var kv in parameters)
        {
            // Null values are skipped, so they leave any existing value unchanged; other keys
            // overwrite existing ones, matched case-insensitively.
            if (kv.Value is null) continue;
            existing[kv.Key] = kv.Value;
        }

        builder.Query = BuildQuery(existing);
        return builder.Uri.ToString();
    }

    public static Dictionary<string, string> ParseQueryToMap(string query)
    {
        var q = query;
        if (q.StartsWith('?')) q = q[1..];

        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(q)) return map;

        // Example: "?a=1&b&a=2&=x" gives a="2" because the last value wins, b="", and drops the
        // pair with the empty key. A bare key never overwrites an earlier value, and '+' is not
        // turned into a space.
        foreach (var part in q.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var ix = part.IndexOf('=');
            if (ix < 0)
            {
                var k0 = Uri.UnescapeDataString(part);
                if (!string.IsNullOrWhiteSpace(k0) && !map.ContainsKey(k0))
                {
                    map[k0] = "";
                }
                continue;
            }

            var k = Uri.UnescapeDataString(part[..ix]);
            var v = Uri.UnescapeDataString(part[(ix + 1)..]);
            if (string.IsNullOrWhiteSpace(k)) continue;
            map[k] = v;
        }

        return map;
    }

    public static string? GetQueryParam(string query, string name)
    {
        var map = ParseQueryToMap(query);
        return map.TryGetValue(name, out var v) ? v : null;
    }

    /// <summary>
    /// Keys and values are percent-escaped and joined in dictionary enumeration order; an empty map
    /// gives an empty query string.
    /// </summary>
    private static string BuildQuery(Dictionary<string, string> map)
    {
        if (map.Count == 0) return string.Empty;

        var parts = new List<string>(map.Count);
        foreach (var (k, v) in map)
        {
            var ek = Uri.EscapeDataString(k);
            var ev = Uri.EscapeDataString(v ?? "");
            parts.Add($"{ek}={ev}");
        }
        return string.Join("&", parts);
    }
}
