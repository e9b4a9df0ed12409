/*
 * Runs device detection end to end against the panel server at PANEL_URL. Create builds the
 * service from a configuration, and HandshakeAndIdentifyAsync makes the two calls in the order
 * identification needs: first a handshake with the installation id, then identification with the
 * token that handshake returned. The tests cover a known UUID and an unknown one, a token the
 * panel never issued, and a return URL the handshake refuses. They also cover a full run on a
 * machine where no system UUID can be read.
 */
using ElneZo.SupportAssist.Core.Detection;
using ElneZo.SupportAssist.Core.Identity;
using ElneZo.SupportAssist.Core.Net;
using ElneZo.SupportAssist.Core.Storage;
using ElneZo.SupportAssist.Core.Update;
using ElneZo.SupportAssist.Core.Util;
using Microsoft.Extensions.Configuration;

namespace ElneZo.SupportAssist.Tests;

public class DeviceDetectionServiceTests
{
    /// <summary>Wired as App.Application_Startup wires it.</summary>
    internal static DeviceDetectionService Create(IConfiguration config)
    {
        var logger = new Logger();
        return new DeviceDetectionService(config, logger, new InstallationStore(logger), new UuidCollector(logger),
            new ApiClient(config, logger), new ChannelSelector(config));
    }

    internal static async Task<DetectResult> HandshakeAndIdentifyAsync(DeviceDetectionService svc, string uuid)
    {
        // A separate store reads the persisted installation id; the handshake takes it as a Guid
        // and identification takes its string form.
        var id = await new InstallationStore(new Logger()).GetOrCreateInstallationIdAsync();
        var handshake = await svc.HandshakeAsync(id, TestSupport.ReturnUrl);
        Assert.True(handshake.IsSuccess, handshake.ErrorMessage);
        return await svc.IdentifyDeviceAsync(uuid, handshake.Token, id.ToString());
    }

    [Fact]
    public async Task Handshake_then_identify_known_uuid_is_supported()
    {
        // The padding around the UUID must not stop the match, so leading and trailing spaces are
        // expected to be trimmed before lookup.
        var r = await HandshakeAndIdentifyAsync(Create(TestSupport.PanelConfig()), "  " + TestSupport.KnownUuid + " ");
        Assert.True(r.IsSupported, r.Message);
        Assert.Equal("EZ-NB14-G3", r.ModelCode);
        Assert.Equal("ElneZo NoteBook 14 G3", r.ProductName);
        Assert.Equal("EZ7K2M1", r.ServiceTag);
        Assert.Equal("16 GB", r.Specs.Ram);
    }

    [Fact]
    public async Task Unknown_uuid_is_unsupported()
    {
        var r = await HandshakeAndIdentifyAsync(Create(TestSupport.PanelConfig()), Guid.NewGuid().ToString());
        Assert.True(r.IsUnsupported);
        Assert.Equal("This application is only for ElneZo devices.", r.Message);
    }

    [Fact]
    public async Task Token_the_panel_did_not_issue_gives_error()
    {
        var svc = Create(TestSupport.PanelConfig());
        // No handshake runs here, so the panel sees a token it never issued and the result is an
        // error rather than unsupported.
        var r = await svc.IdentifyDeviceAsync(TestSupport.KnownUuid, "not-a-token", Guid.NewGuid().ToString());
        Assert.True(r.IsError);
        Assert.Equal("invalid or expired token", r.Message);
    }

    [Fact]
    public async Task Refused_handshake_gives_handshake_failed()
    {
        var r = await Create(TestSupport.PanelConfig()).RunDetectAsync("http://www.elnezo.example/support/drivers");
        Assert.True(r.IsHandshakeFailed);
        Assert.Contains("https", r.Message);
    }

    [Fact]
    public async Task Full_run_without_a_system_uuid_ends_in_missing_uuid()
    {
        if (new UuidCollector(new Logger()).GetRawUuid() != null) return; // WMI answered: not this machine's case.
        var r = await Create(TestSupport.PanelConfig()).RunDetectAsync();
        Assert.True(r.IsError);
        Assert.Equal("Missing UUID", r.Message);
    }
}
