/*
 * Checks how EnvironmentResolver builds update URIs from configuration. Manifests resolve to
 * base/downloads/supportassist/channel/version.json, with the prod base unless the site
 * environment is dev, and an unknown channel becomes stable. An explicit manifest path replaces
 * the lookup with a file URI.
 */
using ElneZo.SupportAssist.Core.Update;

namespace ElneZo.SupportAssist.Tests;

public class EnvironmentResolverTests
{
    /// <summary>
    /// The prod base has a path segment and no trailing slash, while the dev base has a slash, so
    /// both joining cases are exercised; extra pairs come later and can override them.
    /// </summary>
    private static EnvironmentResolver Resolver(params (string, string?)[] extra) => new(TestSupport.Config(
        new (string, string?)[] { ("Update:ProdBaseUrl", "https://prod.example/site"), ("Update:DevBaseUrl", "https://dev.example/") }
            .Concat(extra).ToArray()));

    [Theory]
    [InlineData("beta", "https://prod.example/site/downloads/supportassist/beta/version.json")]
    [InlineData("unknown", "https://prod.example/site/downloads/supportassist/stable/version.json")]
    public void Channel_manifest_resolves_under_the_site_base_path(string channel, string expected)
    {
        Assert.Equal(expected, Resolver().ResolveManifestUri(channel).ToString());
    }

    [Theory]
    [InlineData("stable", "https://prod.example/site/downloads/supportassist/stable/version.json")]
    [InlineData("beta", "https://prod.example/site/downloads/supportassist/beta/version.json")]
    public void Configured_channel_selects_its_manifest(string channel, string expected)
    {
        Assert.Equal(expected, Resolver(("Update:Channel", channel)).ResolveManifestUri().ToString());
    }

    [Fact]
    public void Dev_site_environment_uses_dev_base()
    {
        Assert.Equal("https://dev.example/downloads/supportassist/dev/version.json",
            Resolver(("Update:SiteEnvironment", "dev")).ResolveManifestUri("dev").ToString());
    }

    [Fact]
    public void Explicit_manifest_path_overrides_channel()
    {
        var file = Path.Combine(TestSupport.TempDir(), "version.json");
        // The channel argument plays no part once Update:VersionManifestPath is set.
        var uri = Resolver(("Update:VersionManifestPath", file)).ResolveManifestUri("beta");
        Assert.True(uri.IsFile);
        Assert.Equal(file, uri.LocalPath);
    }

    [Theory]
    [InlineData("https://cdn.example/a.msi", "https://cdn.example/a.msi")]
    [InlineData("files/a.msi", "https://prod.example/site/files/a.msi")]
    [InlineData("https://cdn.example/dir/", "https://cdn.example/dir/a.msi")]
    [InlineData("", "https://prod.example/site/fallback/a.msi")]
    public void ResolveUri_handles_absolute_relative_folder_and_empty(string raw, string expected)
    {
        // Cases: an absolute URL is kept; "files/a.msi" joins under /site/; a URL ending in a
        // slash is a folder and gets the fallback's file name a.msi; an empty value resolves the
        // whole fallback path under the base.
        Assert.Equal(expected, Resolver().ResolveUri(raw, "fallback/a.msi").ToString());
    }
}
