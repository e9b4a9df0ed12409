/*
 * Fire returns without waiting, so the test sends an event carrying a fresh marker and polls the
 * panel's event file for a line holding both marker and event name.
 */
using ElneZo.SupportAssist.Core.Update;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Tests;

public class TelemetryClientTests
{
    [Fact]
    public async Task Telemetry_event_reaches_the_panel()
    {
        var marker = Guid.NewGuid().ToString();
        new TelemetryClient(TestSupport.PanelConfig(), new Logger()).Fire("test_event", new { marker });
        Assert.NotNull(await TestSupport.WaitForEventAsync(marker, "\"event\":\"test_event\""));
    }
}
