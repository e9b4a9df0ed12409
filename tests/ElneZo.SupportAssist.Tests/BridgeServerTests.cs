/*
 * Integration tests for the local HTTP bridge. Each test starts a BridgeServer on a loopback port
 * with panel-backed configuration, sends raw requests and checks status codes, JSON fields and
 * headers. Run starts the bridge and stops it in a finally block. It can replace the detection
 * delegate so a known UUID is pushed through handshake and identify. The cases cover ping, detect,
 * CORS preflight, unknown paths, token checks, origin filtering and the port fallback.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using ElneZo.SupportAssist.Core.Bridge;
using ElneZo.SupportAssist.Core.Detection;
using ElneZo.SupportAssist.Core.Identity;
using ElneZo.SupportAssist.Core.Util;
using Microsoft.Extensions.Configuration;

namespace ElneZo.SupportAssist.Tests;

public class BridgeServerTests
{
    /// <summary>
    /// One client is shared by all tests; each request carries its own headers on its
    /// HttpRequestMessage, so none are set on the client.
    /// </summary>
    private static readonly HttpClient Http = new();

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // Binding port 0 lets the OS pick a free port, which is read and released for the bridge
        // to bind.
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Runs a bridge as App starts it, with the real detection service unless another detect is given.</summary>
    private static async Task Run(IConfiguration config, Func<string, Task> body, Func<CancellationToken, Task<DetectResult>>? detect = null)
    {
        // Without an override the real detection service runs, so detect results depend on the
        // machine running the tests.
        if (detect == null)
        {
            var svc = DeviceDetectionServiceTests.Create(config);
            detect = ct => svc.RunDetectAsync(ct);
        }
        var bridge = new BridgeServer(config, new Logger(), detect);
        bridge.Start();
        // The URL uses the configured port, or 3847 when the setting is absent.
        try { await body($"http://127.0.0.1:{config["SupportAssist:Bridge:Port"] ?? "3847"}"); }
        finally { bridge.Stop(); }
    }

    /// <summary>
    /// Each call picks a fresh port, so separate bridges in one test do not share a port.
    /// </summary>
    private static IConfiguration BridgeConfig(params (string, string?)[] extra) =>
        TestSupport.PanelConfig(extra.Prepend(("SupportAssist:Bridge:Port", FreePort().ToString())).ToArray());

    private static async Task<(HttpStatusCode Status, JsonElement Json, HttpResponseMessage Response)> Send(HttpMethod method, string url, params (string, string)[] headers)
    {
        var req = new HttpRequestMessage(method, url);
        // TryAddWithoutValidation passes Origin, Authorization and the custom token header exactly
        // as given.
        foreach (var (k, v) in headers) req.Headers.TryAddWithoutValidation(k, v);
        var resp = await Http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        // An empty body yields a default JsonElement instead of a parse error, as for the 204
        // preflight answer.
        return (resp.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement, resp);
    }

    [Fact]
    public async Task Ping_detect_preflight_and_unknown_path()
    {
        await Run(BridgeConfig(), async url =>
        {
            var ping = await Send(HttpMethod.Get, url + "/ping/");
            Assert.Equal(HttpStatusCode.OK, ping.Status);
            Assert.True(ping.Json.GetProperty("ok").GetBoolean());
            Assert.Equal("ElneZo.SupportAssist", ping.Json.GetProperty("app").GetString());
            Assert.False(string.IsNullOrEmpty(ping.Json.GetProperty("version").GetString()));

            var detect = await Send(HttpMethod.Post, url + "/detect");
            Assert.Equal(HttpStatusCode.OK, detect.Status);
            // The error branch is asserted only where no raw UUID can be read; elsewhere only the
            // 200 status is checked.
            if (new UuidCollector(new Logger()).GetRawUuid() == null)
            {
                Assert.Equal("error", detect.Json.GetProperty("status").GetString());
                Assert.Equal("Missing UUID", detect.Json.GetProperty("message").GetString());
            }

            // OPTIONS is the CORS preflight and is answered with 204 and no body.
            Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Options, url + "/detect")).Status);
            var missing = await Send(HttpMethod.Get, url + "/nothing");
            Assert.Equal(HttpStatusCode.NotFound, missing.Status);
            // Unknown paths still get a JSON body, with status not_found.
            Assert.Equal("not_found", missing.Json.GetProperty("status").GetString());
        });
    }

    [Fact]
    public async Task Detect_reports_supported_device_and_handshake_failure()
    {
        var config = BridgeConfig();
        var svc = DeviceDetectionServiceTests.Create(config);
        // The override sends the known UUID through handshake and identify, so the result is the
        // panel's supported device on any machine.
        await Run(config, async url =>
        {
            var r = await Send(HttpMethod.Post, url + "/detect");
            Assert.Equal("supported", r.Json.GetProperty("status").GetString());
            Assert.Equal("EZ-NB14-G3", r.Json.GetProperty("model_code").GetString());
            Assert.Equal("EZ7K2M1", r.Json.GetProperty("service_tag").GetString());
            Assert.Equal("Intel Core i5-1335U", r.Json.GetProperty("specs").GetProperty("cpu").GetString());
        }, _ => DeviceDetectionServiceTests.HandshakeAndIdentifyAsync(svc, TestSupport.KnownUuid));

        // The panel's handshake rejects a return URL that is not https, so detect reports ok false
        // with status handshake_failed.
        await Run(BridgeConfig(("SupportAssist:HandshakeReturnUrl", "http://www.elnezo.example/support")), async url =>
        {
            var r = await Send(HttpMethod.Post, url + "/detect");
            Assert.False(r.Json.GetProperty("ok").GetBoolean());
            Assert.Equal("handshake_failed", r.Json.GetProperty("status").GetString());
        });
    }

    [Fact]
    public async Task Configured_token_is_required_as_bearer_or_header()
    {
        // Once a token is configured, requests without it or with a wrong bearer value get 401. It
        // is accepted either as a Bearer value in Authorization or in X-SupportAssist-Token.
        await Run(BridgeConfig(("SupportAssist:Bridge:ExpectedToken", "s3cret")), async url =>
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Get, url + "/ping")).Status);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Get, url + "/ping", ("Authorization", "Bearer wrong"))).Status);
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Get, url + "/ping", ("Authorization", "Bearer s3cret"))).Status);
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Get, url + "/ping", ("X-SupportAssist-Token", "s3cret"))).Status);
            // Preflight needs no token.
            Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Options, url + "/ping")).Status);
        });
    }

    [Fact]
    public async Task Only_the_site_origin_is_allowed_and_echoed()
    {
        await Run(BridgeConfig(), async url =>
        {
            // A foreign Origin is refused with 403. The site origin is allowed and echoed exactly,
            // as a single Access-Control-Allow-Origin value.
            var foreign = await Send(HttpMethod.Get, url + "/ping", ("Origin", "https://evil.example"));
            Assert.Equal(HttpStatusCode.Forbidden, foreign.Status);
            var site = await Send(HttpMethod.Get, url + "/ping", ("Origin", "https://www.elnezo.example"));
            Assert.Equal(HttpStatusCode.OK, site.Status);
            Assert.Equal("https://www.elnezo.example", site.Response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        });
    }

    [Fact]
    public async Task Non_numeric_port_falls_back_to_3847()
    {
        // A non-numeric port setting makes the bridge listen on 3847, so this test needs that port
        // free on the test machine.
        await Run(TestSupport.PanelConfig(("SupportAssist:Bridge:Port", "abc")), async _ =>
        {
            var ping = await Send(HttpMethod.Get, "http://127.0.0.1:3847/ping");
            Assert.Equal(HttpStatusCode.OK, ping.Status);
        });
    }
}
