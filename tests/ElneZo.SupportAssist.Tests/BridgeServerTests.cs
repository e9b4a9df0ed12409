using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using ElneZo.SupportAssist.Core.Bridge;
using ElneZo.SupportAssist.Core.Detection;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Tests;

public class BridgeServerTests
{
    private static readonly HttpClient Http = new();

    [Fact]
    public async Task Non_numeric_port_falls_back_to_3847()
    {
        var bridge = new BridgeServer(TestSupport.Config(("SupportAssist:Bridge:Port", "abc")), new Logger(),
            _ => Task.FromResult(DetectResult.Error("unused")));
        bridge.Start();
        try
        {
            using var resp = await Http.GetAsync("http://127.0.0.1:3847/ping");
            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            using var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            Assert.True(json.RootElement.GetProperty("ok").GetBoolean());
        }
        finally
        {
            bridge.Stop();
        }
    }
}
