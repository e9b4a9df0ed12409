/*
 * Tests the ReturnUrlValidator rules: https only, absolute URLs only, a host from the allowlist
 * compared without regard to case, and a path under an allowed prefix. The error code is empty
 * exactly when validation succeeds, and only then does a parsed URI come back.
 */
using ElneZo.SupportAssist.Core.UrlProtocol;

namespace ElneZo.SupportAssist.Tests;

public class ReturnUrlValidatorTests
{
    private static readonly ReturnUrlValidator Validator = new(TestSupport.Config(
        ("SupportAssist:ReturnUrlAllowlist:Hosts:0", "www.elnezo.example"),
        ("SupportAssist:ReturnUrlAllowlist:PathPrefixes:0", "/support")));

    [Theory]
    [InlineData("https://WWW.elnezo.example/support/drivers", "")]
    [InlineData("http://www.elnezo.example/support", "return_url_not_https")]
    [InlineData("support/drivers", "return_url_not_absolute")]
    [InlineData("https://evil.example/support", "return_url_host_not_allowed")]
    [InlineData("https://www.elnezo.example/account", "return_url_path_not_allowed")]
    public void Applies_scheme_host_and_path_rules(string url, string expectedCode)
    {
        var ok = Validator.TryValidate(url, out var parsed, out var code);
        Assert.Equal(expectedCode, code);
        Assert.Equal(expectedCode == "", ok);
        Assert.Equal(ok, parsed != null);
    }

    [Fact]
    public void Empty_allowlist_accepts_any_https_host()
    {
        // With no allowlist keys configured, an https URL on any host and path is accepted.
        var open = new ReturnUrlValidator(TestSupport.Config());
        Assert.True(open.TryValidate("https://any.example/anything", out _, out _));
    }
}
