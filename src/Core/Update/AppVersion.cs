/*
 * Reports the running assembly's version, preferring the informational version with build metadata
 * cut off and falling back to the numeric assembly version.
 */
using System.Reflection;

namespace ElneZo.SupportAssist.Core.Update;

/// <summary>Current assembly version, without build metadata.</summary>
public static class AppVersion
{
    public static string GetCurrentVersion()
    {
        var asm = Assembly.GetExecutingAssembly();
        var infoVersion = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        if (!string.IsNullOrWhiteSpace(infoVersion?.InformationalVersion))
        {
            var v = infoVersion!.InformationalVersion.Trim();
            var plus = v.IndexOf('+');
            // Everything from the first '+' on is dropped, so "1.2.0+abc" yields "1.2.0"; a value
            // without '+' is returned trimmed but whole.
            return plus < 0 ? v : v[..plus];
        }

        return asm.GetName().Version?.ToString() ?? "0.0.0";
    }
}
