/*
 * Returns the assembly's informational version cut at the first '+', otherwise the numeric
 * assembly version, or "0.0.0" when neither exists.
 */
using System.Reflection;

namespace ElneZo.SupportAssist.Core.Util;

public static class VersionUtil
{
    public static string GetAppVersion()
    {
        var asm = Assembly.GetExecutingAssembly();
        var infoVersion = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        if (!string.IsNullOrWhiteSpace(infoVersion?.InformationalVersion))
        {
            // Avoid leaking Git hashes in the UI. Format is usually: 1.0.0+abcdef
            var v = infoVersion!.InformationalVersion;
            var plus = v.IndexOf('+');
            // The value is not trimmed, so whitespace around the informational version stays in
            // the result.
            return plus < 0 ? v : v[..plus];
        }
        return asm.GetName().Version?.ToString() ?? "0.0.0";
    }
}
