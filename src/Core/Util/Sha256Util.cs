/*
 * Hashes strings as UTF-8 with SHA-256 and renders the digest as 64 lowercase hex characters; null
 * input hashes the same as an empty string.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElneZo.SupportAssist.Core.Util;

public static class Sha256Util
{
    public static string Hex(string? input)
    {
        input ??= string.Empty;
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static string SerialHashTag(string serial) => $"sha256:{Hex(serial)}";
}
