using ElneZo.SupportAssist.Core.UrlProtocol;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Tests;

public class ProtocolHandlerTests
{
    private static ProtocolHandler NewHandler()
    {
        var config = TestSupport.Config();
        return new ProtocolHandler(config, new Logger(), new ReturnUrlValidator(config));
    }

    [Theory]
    [InlineData("elnezo-supportassist://ping", "ping", "")]
    [InlineData("elnezo-supportassist://open?return_url=https%3A%2F%2Fwww.elnezo.example%2Fsupport", "open", "https://www.elnezo.example/support")]
    [InlineData("ELNEZO-SUPPORTASSIST://detect/?return_url=https://a.example/x", "detect", "https://a.example/x")]
    public void Parses_actions_and_return_url(string link, string action, string returnUrl)
    {
        // The link need not be the first argument; the leading flag is passed over.
        Assert.True(NewHandler().TryExtractProtocolRequest(new[] { "--flag", link }, out var request, out _));
        Assert.Equal(action, request.Action);
        Assert.Equal(returnUrl, request.ReturnUrl);
    }

    [Theory]
    [InlineData("elnezo-supportassist://uninstall", "protocol_action_invalid")]
    [InlineData("other-scheme://ping", "protocol_scheme_invalid")]
    public void Rejects_unknown_action_and_scheme(string link, string error)
    {
        // TryParseProtocolArg is static and parses one argument with no configuration.
        Assert.False(ProtocolHandler.TryParseProtocolArg(link, out _, out var code));
        Assert.Equal(error, code);
    }

    [Theory]
    [InlineData("elnezo-supportassist://ping")]
    [InlineData("elnezo-supportassist://uninstall")]
    public async Task Ping_and_invalid_links_are_handled_and_exit(string link)
    {
        var exited = false;
        // Both a ping and a link whose action fails to parse are expected to count as handled and
        // to call the exit callback.
        var handled = await NewHandler().TryHandleStartupArgsAsync(new[] { link }, new Progress<ProtocolProgress>(), () =>
        {
            exited = true;
            return Task.CompletedTask;
        });
        Assert.True(handled);
        Assert.True(exited);
    }

    [Fact]
    public async Task Non_protocol_args_are_not_handled()
    {
        var exited = false;
        var handled = await NewHandler().TryHandleStartupArgsAsync(new[] { "--minimized" }, new Progress<ProtocolProgress>(), () =>
        {
            exited = true;
            return Task.CompletedTask;
        });
        Assert.False(handled);
        Assert.False(exited);
    }
}
