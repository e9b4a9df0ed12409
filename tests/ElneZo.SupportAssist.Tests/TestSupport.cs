using Microsoft.Extensions.Configuration;

// The installation id file, the rollback folder and the msiexec record are shared machine state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElneZo.SupportAssist.Tests;

/// <summary>
/// Builds configuration the way App does, from in-memory key/value pairs instead of appsettings.json,
/// and points it at the panel stand-in that test.sh starts.
/// </summary>
internal static class TestSupport
{
    public const string ReturnUrl = "https://www.elnezo.example/support/drivers";
    public const string KnownUuid = "4C4C4544-0042-3510-8052-B2C04F595331";

    public static string PanelUrl => Env("PANEL_URL");

    public static string Env(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} is not set: run the tests with test.sh, which starts stubs/PanelServer.");

    public static IConfiguration Config(params (string Key, string? Value)[] values)
    {
        var settings = new Dictionary<string, string?>();
        foreach (var (key, value) in values) settings[key] = value;
        return new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
    }

    /// <summary>Settings pointing the API, telemetry and update downloads at the panel stand-in; later pairs win.</summary>
    public static IConfiguration PanelConfig(params (string Key, string? Value)[] values) => Config(
        new (string, string?)[]
        {
            ("SupportAssist:ApiBaseUrl", PanelUrl),
            ("SupportAssist:HandshakeReturnUrl", ReturnUrl),
            ("Update:Channel", "stable"),
            ("Update:ProdBaseUrl", PanelUrl + "/")
        }.Concat(values).ToArray());

    /// <summary>Telemetry is fire-and-forget: waits until the stand-in has recorded an event line holding all the given texts.</summary>
    public static async Task<string?> WaitForEventAsync(params string[] texts)
    {
        var events = Env("PANEL_EVENTS");
        for (var i = 0; i < 100; i++)
        {
            var line = File.Exists(events) ? File.ReadLines(events).FirstOrDefault(l => texts.All(l.Contains)) : null;
            if (line != null) return line;
            await Task.Delay(100);
        }
        return null;
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "sa-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
