/*
 * Picks the update channel name: an Update__Channel environment variable wins, then two
 * configuration keys in order, then "stable". Every source is mapped to one of dev, beta or
 * stable.
 */
using Microsoft.Extensions.Configuration;

namespace ElneZo.SupportAssist.Core.Update;

public sealed class ChannelSelector
{
    private readonly IConfiguration _config;

    public ChannelSelector(IConfiguration config)
    {
        _config = config;
    }

    public string GetChannel()
    {
        // Env override: Update__Channel=dev|stable|prod|...
        var env = Environment.GetEnvironmentVariable("Update__Channel")?.Trim();
        if (!string.IsNullOrWhiteSpace(env))
            return NormalizeChannel(env);

        var fromConfig =
            _config["SupportAssist:Update:Channel"] ??
            _config["Update:Channel"] ??
            "stable";

        return NormalizeChannel(fromConfig);
    }

    private static string NormalizeChannel(string? value)
    {
        var v = (value ?? "").Trim().ToLowerInvariant();
        // Unknown or empty values fall back to stable, so "Production " becomes "stable" and "qa"
        // also becomes "stable".
        return v switch
        {
            "prod" or "production" => "stable",
            "dev" or "development" => "dev",
            "beta" => "beta",
            "stable" => "stable",
            _ => "stable"
        };
    }
}
