/*
 * Produces and parses SHA-256 digests as 64-character lowercase hex, so a computed file hash and a
 * published hash text can be compared as plain strings.
 */
using System.Security.Cryptography;

namespace ElneZo.SupportAssist.Core.Update;

public static class Sha256Helper
{
    public static async Task<string> ComputeFileSha256HexAsync(string filePath, CancellationToken ct)
    {
        // FileShare.Read lets other readers keep the file open while it is being hashed.
        await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(fs, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string? ParseSha256FromText(string? shaText)
    {
        if (string.IsNullOrWhiteSpace(shaText))
        {
            return null;
        }

        // Strips a leading byte-order mark and then takes the first space- or tab-separated token,
        // so a "hash  filename" line yields just the hash.
        var trimmed = shaText.TrimStart('\uFEFF').Trim();
        var parts = trimmed.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return null;
        }

        var token = parts[0].Trim();
        if (token.Length != 64)
        {
            return null;
        }

        foreach (var ch in token)
        {
            if (!Uri.IsHexDigit(ch))
            {
                return null;
            }
        }

        return token.ToLowerInvariant();
    }
}
