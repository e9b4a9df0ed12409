using Microsoft.Extensions.Configuration;

namespace ElneZo.SupportAssist.Tests;

/// <summary>
/// Builds configuration the way App does, from in-memory key/value pairs instead of appsettings.json.
/// </summary>
internal static class TestSupport
{
    public static IConfiguration Config(params (string Key, string? Value)[] values) =>
        new ConfigurationBuilder()
            .AddInMemoryCollection(values.Select(v => new KeyValuePair<string, string?>(v.Key, v.Value)))
            .Build();

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "sa-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
