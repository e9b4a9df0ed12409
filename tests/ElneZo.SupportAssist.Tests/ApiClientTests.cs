/*
 * Tests ApiClient's configuration checks and its handshake and identify calls against a running
 * panel server reached through TestSupport.PanelConfig. The panel answers identify from its device
 * file, which holds the model codes and specs expected here.
 */
using ElneZo.SupportAssist.Core.Identity;
using ElneZo.SupportAssist.Core.Net;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Tests;

public class ApiClientTests
{
    /// <summary>
    /// DeviceInfo carries no service tag or UUID, so the panel cannot match it and answers
    /// unsupported.
    /// </summary>
    private static readonly DeviceInfo Device = new() { Manufacturer = "ElneZo", Model = "NB14", Os = "Windows 11", Arch = "x64", RamGb = 16 };

    [Theory]
    [InlineData("http://127.0.0.1:1")]
    [InlineData("api/relative")]
    public void Base_url_must_be_absolute_https(string baseUrl)
    {
        // Both a plain http URL and a relative path make the constructor throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() =>
            new ApiClient(TestSupport.Config(("SupportAssist:ApiBaseUrl", baseUrl)), new Logger()));
    }

    /// <summary>
    /// A null setting keeps the 15-second default; "1" is raised to 5, the lower bound of the
    /// clamp.
    /// </summary>
    [Theory]
    [InlineData(null, 15)]
    [InlineData("1", 5)]
    public void Timeout_setting_keeps_default_and_is_clamped(string? setting, int seconds)
    {
        var api = new ApiClient(TestSupport.Config(("SupportAssist:ApiBaseUrl", "https://api.example/"), ("SupportAssist:HttpTimeoutSeconds", setting)), new Logger());
        // The timeout is read by reflection from the private _http field, so renaming that field
        // breaks this test.
        var http = (HttpClient)typeof(ApiClient).GetField("_http", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(api)!;
        Assert.Equal(TimeSpan.FromSeconds(seconds), http.Timeout);
    }

    [Fact]
    public async Task Legacy_identify_with_device_payload_needs_an_issued_token()
    {
        var api = new ApiClient(TestSupport.PanelConfig(), new Logger());
        var id = Guid.NewGuid();
        var handshake = await api.HandshakeAsync(id, TestSupport.ReturnUrl);
        Assert.True(handshake.Ok);
        // 300 is the panel's token lifetime in seconds.
        Assert.Equal(300, handshake.ExpiresIn);

        var answered = await api.IdentifyAsync(handshake.Token!, id, Device);
        Assert.True(answered.Ok);
        Assert.Equal("unsupported", answered.Status);

        // A different installation id makes the panel refuse the token with 401 and status error,
        // which ApiClient reports as Ok false.
        var refused = await api.IdentifyAsync(handshake.Token!, Guid.NewGuid(), Device);
        Assert.False(refused.Ok);
        Assert.Equal("error", refused.Status);
    }

    [Fact]
    public async Task Legacy_identify_by_service_tag_maps_the_panel_answer()
    {
        var api = new ApiClient(TestSupport.PanelConfig(), new Logger());
        // The lowercase tag still matches because the panel trims the value and compares service
        // tags ignoring case.
        var known = await api.IdentifyByServiceTagAsync(new ServiceTagPayload { ServiceTag = "ez3p9q4", Uuid = "sha256:00" }, "stable");
        Assert.Equal("supported", known.Status);
        Assert.Equal("EZ-AIO24-G1", known.ModelCode);
        Assert.Equal("AMD Ryzen 5 7530U", known.Specs!.Cpu);

        // On a machine without WMI the generator derives a "dev-" tag, which the panel does not know.
        var generated = new ServiceTagGenerator(new Logger()).Generate();
        var answer = await api.IdentifyByServiceTagAsync(generated, "stable");
        Assert.True(answer.Ok);
        // Ok is asserted on every machine. The unsupported status is checked only when a "dev-"
        // tag was generated, since a real tag might be known to the panel.
        if (generated.ServiceTag.StartsWith("dev-")) Assert.Equal("unsupported", answer.Status);
    }
}
