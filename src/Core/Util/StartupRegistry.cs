/*
 * Registers the running executable to start at user logon by writing its quoted path to the
 * current user's Run key, unless configuration turns this off.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;

namespace ElneZo.SupportAssist.Core.Util;

public static class StartupRegistry
{
    private const string SubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ElneZoSupportAssist";

    public static void RegisterCurrentUserRun(IConfiguration config, Logger logger)
    {
        // A missing setting counts as enabled, and any value other than "true" in any case
        // disables registration; an existing entry is then left untouched.
        if (!string.Equals(config["SupportAssist:RunWithWindows"] ?? "true", "true", StringComparison.OrdinalIgnoreCase))
            return;

        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe))
            {
                logger.Warn("startup_registry_skip", "Could not resolve executable path.");
                return;
            }

            using var key = Registry.CurrentUser.CreateSubKey(SubKey, writable: true);
            // The quotes keep a path containing spaces intact, and the value is overwritten on
            // each call.
            key?.SetValue(ValueName, $"\"{exe}\"");
            logger.Info("startup_registry_registered");
        }
        catch (Exception ex)
        {
            logger.Warn("startup_registry_failed", ex.Message);
        }
    }
}
