/*
 * Tests ManifestParser.Parse on both manifest shapes. Version 1 is a flat object; version 2 has
 * global fields plus per-channel entries that give the installer either as msiUrl/msiSha256Url or
 * under assets.msi. Parse takes the requested channel, falls back to stable, and returns null for
 * unparsable or incomplete text.
 */
using ElneZo.SupportAssist.Core.Update;

namespace ElneZo.SupportAssist.Tests;

public class ManifestParserTests
{
    /// <summary>
    /// Stable uses the flat msi fields and inherits the top-level minimum 1.0.0; beta uses the
    /// assets form and its own minimum 1.1.0, which wins over the top-level one.
    /// </summary>
    private const string V2 = """
        {
          "manifestVersion": 2,
          "criticalSecurityUpdate": true,
          "minSupportedVersion": "1.0.0",
          "rollout": { "percentage": 25, "seed": "r1" },
          "channels": {
            "stable": { "latestVersion": "1.2.0", "msiUrl": "/s.msi", "msiSha256Url": "/s.msi.sha256" },
            "beta": { "latestVersion": "1.3.0-beta", "minSupportedVersion": "1.1.0",
                      "assets": { "msi": { "url": "/b.msi", "sha256Url": "/b.msi.sha256" } } }
          }
        }
        """;

    [Fact]
    public void Reads_v1_flat_manifest()
    {
        // With no manifestVersion the text is read as version 1, and the "beta" argument changes
        // nothing for a flat manifest.
        var m = ManifestParser.Parse("""{"latestVersion":"1.4.0","minSupportedVersion":"1.1.0","msiUrl":"a.msi","msiSha256Url":"a.sha256"}""", "beta");
        Assert.NotNull(m);
        Assert.Equal(1, m!.ManifestVersion);
        Assert.Equal("1.4.0", m.LatestVersion);
        Assert.Equal("1.1.0", m.MinSupportedVersion);
        Assert.Equal("a.msi", m.MsiUrl);
        Assert.Null(m.Rollout);
    }

    [Fact]
    public void Reads_v2_channel_with_its_assets_and_minimum()
    {
        var m = ManifestParser.Parse(V2, "beta")!;
        Assert.Equal("1.3.0-beta", m.LatestVersion);
        Assert.Equal("1.1.0", m.MinSupportedVersion);
        Assert.Equal("/b.msi.sha256", m.ShaUrl);
        Assert.True(m.CriticalSecurityUpdate);
        Assert.Equal(25, m.Rollout!.Percentage);
    }

    [Fact]
    public void Unknown_v2_channel_falls_back_to_stable()
    {
        var m = ManifestParser.Parse(V2, "dev")!;
        Assert.Equal("1.2.0", m.LatestVersion);
        Assert.Equal("1.0.0", m.MinSupportedVersion);
    }

    /// <summary>
    /// Rejected inputs: empty text, non-JSON, a flat manifest lacking its hash URL and minimum, and
    /// a version 2 manifest with no channels at all.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("""{"latestVersion":"1.4.0","msiUrl":"a.msi"}""")]
    [InlineData("""{"manifestVersion":2,"channels":{}}""")]
    public void Invalid_or_incomplete_manifest_gives_null(string json)
    {
        Assert.Null(ManifestParser.Parse(json, "stable"));
    }
}
