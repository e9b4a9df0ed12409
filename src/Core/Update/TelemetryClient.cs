/*
 * Posts update events as JSON to a telemetry endpoint in the background. The constructor resolves
 * the endpoint once. An explicit telemetry or update-events URL wins; otherwise the update-events
 * path is appended to the API base URL. Any value that is not an absolute URI disables sending.
 * Fire returns at once, and a shared semaphore lets only one post run at a time.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Core.Update;

public sealed class TelemetryClient
{
    private readonly HttpClient _http;
    private readonly string? _baseUrl;
    private readonly Logger? _logger;
    private readonly SemaphoreSlim _throttle = new(1, 1);

    public TelemetryClient(IConfiguration config, Logger? logger = null)
    {
        _logger = logger;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var directUrl = (config["Update:TelemetryUrl"] ?? config["SupportAssist:UpdateEventsUrl"] ?? "").Trim();
        if (string.IsNullOrWhiteSpace(directUrl))
        {
            // Trailing slashes are removed so the appended path does not produce a double slash.
            var raw = (config["SupportAssist:ApiBaseUrl"] ?? "").Trim().TrimEnd('/');
            _baseUrl = string.IsNullOrWhiteSpace(raw) ? null : raw + "/api/supportassist/update-events";
        }
        else
        {
            // An explicit URL that is not absolute disables telemetry rather than falling back to
            // the API base URL.
            _baseUrl = Uri.TryCreate(directUrl, UriKind.Absolute, out _) ? directUrl : null;
        }

        if (_baseUrl != null && !Uri.TryCreate(_baseUrl, UriKind.Absolute, out _))
        {
            _baseUrl = null;
        }
    }

    /// <summary>Non-blocking telemetry; logs failures locally without affecting install.</summary>
    public void Fire(string eventName, object? payload = null)
    {
        if (string.IsNullOrWhiteSpace(_baseUrl))
        {
            return;
        }

        // The task is discarded, so callers never wait on it and no error reaches them.
        _ = Task.Run(async () =>
        {
            try
            {
                await _throttle.WaitAsync().ConfigureAwait(false);
                try
                {
                    var body = JsonSerializer.Serialize(new
                    {
                        @event = eventName,
                        payload,
                        clientUtc = DateTime.UtcNow.ToString("o"),
                    }, JsonUtil.SerializerOptions);

                    // Caps each post at five seconds on top of the client timeout; a timeout
                    // surfaces as an exception that is logged below.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    using var content = new StringContent(body, Encoding.UTF8, "application/json");
                    using var response = await _http.PostAsync(_baseUrl, content, cts.Token).ConfigureAwait(false);
                    var status = (int)response.StatusCode;
                    if (status < 200 || status >= 300)
                    {
                        _logger?.Info($"telemetry_non_2xx event={eventName} status={status}");
                    }
                }
                finally
                {
                    _throttle.Release();
                }
            }
            catch (Exception ex)
            {
                // Failures while waiting on the semaphore, serializing, sending or timing out are
                // all logged and swallowed here.
                _logger?.Info("telemetry_fire_ignored event=" + eventName + " error=" + ex.Message);
            }
        });
    }
}
