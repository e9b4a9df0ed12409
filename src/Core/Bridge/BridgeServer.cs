using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using ElneZo.SupportAssist.Core.Detection;
using ElneZo.SupportAssist.Core.Net;
using ElneZo.SupportAssist.Core.Update;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Core.Bridge;

/// <summary>
/// Minimal localhost HTTP bridge for website detect (loopback only).
/// </summary>
public sealed class BridgeServer
{
    /// <summary>
    /// Loopback port the listener binds, fixed once at construction.
    /// </summary>
    private readonly int _port;
    private readonly Logger _logger;
    private readonly IConfiguration _config;
    /// <summary>
    /// Detection callback; the bridge only maps its result to JSON and never performs detection
    /// itself.
    /// </summary>
    private readonly Func<CancellationToken, Task<DetectResult>> _runDetectAsync;
    /// <summary>
    /// Non-null only between a successful Start and Stop; Start treats it as the already-running
    /// flag.
    /// </summary>
    private HttpListener? _listener;
    /// <summary>
    /// Accept-loop task, stored but never awaited here.
    /// </summary>
    private Task? _listenTask;
    /// <summary>
    /// Shared with the accept loop; Stop cancels it so the loop treats the errors from closing the
    /// listener as shutdown.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public BridgeServer(
        IConfiguration config,
        Logger logger,
        Func<CancellationToken, Task<DetectResult>> runDetectAsync)
    {
        _config = Guard.NotNull(config, nameof(config));
        _logger = Guard.NotNull(logger, nameof(logger));
        _runDetectAsync = Guard.NotNull(runDetectAsync, nameof(runDetectAsync));
        // A missing or non-numeric setting gives the default port 3847.
        if (!int.TryParse(config["SupportAssist:Bridge:Port"], out _port)) _port = 3847;
        // Out-of-range values are pulled to the nearest bound: a configured 80 becomes 1024 and
        // 70000 becomes 65535.
        _port = Math.Clamp(_port, 1024, 65535);
    }

    /// <summary>
    /// A second call while a listener exists returns at once. If binding fails, for example because
    /// the port is taken, the warning is logged and _listener is reset so a later Start can try
    /// again.
    /// </summary>
    public void Start()
    {
        if (_listener != null) return;
        var prefix = $"http://127.0.0.1:{_port}/";
        try
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            // Not awaited, so Start returns as soon as the listener is accepting and the loop runs
            // in the background.
            _listenTask = ListenAsync(_cts.Token);
            _logger.Info("BRIDGE_SERVER_STARTED");
        }
        catch (Exception ex)
        {
            _logger?.Warn("bridge_start_failed", ex.Message);
            _listener = null;
        }
    }

    /// <summary>
    /// Cancellation comes first so that, when Stop then closes the listener, whatever exception the
    /// pending GetContextAsync raises ends the loop rather than being logged and retried.
    /// </summary>
    public void Stop()
    {
        try
        {
            _cts.Cancel();
            _listener?.Stop();
            _listener?.Close();
            _listener = null;
            _listenTask = null;
        }
        catch (Exception ex)
        {
            _logger?.Warn("bridge_stop_error", ex.Message);
        }
    }

    /// <summary>
    /// Waits for one request at a time and hands each off without awaiting it, so a slow detection
    /// never blocks the next request from being accepted.
    /// </summary>
    private async Task ListenAsync(CancellationToken ct)
    {
        if (_listener == null) return;
        while (!ct.IsCancellationRequested && _listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync().ConfigureAwait(false);
                // Fire-and-forget; HandleRequestAsync catches its own exceptions. The token only
                // stops the task from starting if cancellation has already been requested.
                _ = Task.Run(() => HandleRequestAsync(context), ct);
            }
            catch (HttpListenerException)
            {
                // Thrown when the listener is stopped while a wait is pending; ends the loop.
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other error is logged and the loop goes on to the next request.
                _logger?.Warn("bridge_listen_error", ex.Message);
            }
        }
    }

    /// <summary>
    /// Writes exactly one response per request. Checks run in a fixed order (loopback address,
    /// Origin, OPTIONS preflight, token, route) and the first failing check answers with 403 or
    /// 401. Unknown routes get 404 and unexpected exceptions get 500.
    /// </summary>
    private async Task HandleRequestAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            // A null remote address is rejected like any non-loopback caller.
            if (request.RemoteEndPoint?.Address == null || !IPAddress.IsLoopback(request.RemoteEndPoint.Address))
            {
                await SendJsonAsync(response, 403, new BridgeErrorDto
                {
                    Ok = false,
                    Status = "forbidden",
                    Message = "localhost only"
                }).ConfigureAwait(false);
                return;
            }

            // Requests without an Origin header, as sent by non-browser tools, skip this check;
            // requests with one must match a configured site.
            var origin = request.Headers["Origin"];
            if (!string.IsNullOrEmpty(origin))
            {
                if (!IsAllowedOrigin(origin))
                {
                    await SendJsonAsync(response, 403, new BridgeErrorDto
                    {
                        Ok = false,
                        Status = "forbidden",
                        Message = "origin not allowed"
                    }).ConfigureAwait(false);
                    return;
                }
                // Echoes the exact allowed origin instead of a wildcard, with Vary so caches keep
                // responses per origin.
                response.AddHeader("Access-Control-Allow-Origin", origin);
                response.AddHeader("Vary", "Origin");
            }

            // Trailing slashes are stripped, so "/detect/" becomes "/detect", while the root "/"
            // becomes empty and is restored to "/".
            var path = (request.Url?.AbsolutePath ?? "/").TrimEnd('/');
            if (string.IsNullOrEmpty(path)) path = "/";
            var method = request.HttpMethod?.ToUpperInvariant() ?? "GET";

            // Preflights are answered before the token check because browsers send them without
            // the custom headers; the reply is 204 with the CORS method and header lists.
            if (method == "OPTIONS")
            {
                AddCorsHeaders(response);
                response.StatusCode = 204;
                response.ContentLength64 = 0;
                response.Close();
                return;
            }

            // Token checking is on only when a non-blank ExpectedToken is configured; otherwise
            // every caller that passed the earlier checks is served.
            var expected = (_config["SupportAssist:Bridge:ExpectedToken"] ?? "").Trim();
            if (!string.IsNullOrEmpty(expected))
            {
                var provided = GetProvidedToken(request);
                // Exact, case-sensitive match; a missing token arrives as an empty string and
                // therefore fails against any non-empty expected token.
                if (!string.Equals(provided, expected, StringComparison.Ordinal))
                {
                    await SendJsonAsync(response, 401, new BridgeErrorDto
                    {
                        Ok = false,
                        Status = "unauthorized",
                        Message = "invalid or missing token"
                    }).ConfigureAwait(false);
                    return;
                }
            }

            if (method == "GET" && (path == "/ping" || path == "/ping/"))
            {
                _logger?.Info("BRIDGE_PING_HIT");
                var ping = new BridgePingDto
                {
                    Ok = true,
                    App = "ElneZo.SupportAssist",
                    Version = AppVersion.GetCurrentVersion()
                };
                await SendJsonAsync(response, 200, ping).ConfigureAwait(false);
                return;
            }

            if (method == "POST" && (path == "/detect" || path == "/detect/"))
            {
                _logger?.Info("BRIDGE_DETECT_HIT");
                try
                {
                    // Any posted body is read to the end and discarded; detection takes no input
                    // from the request.
                    await DrainBodyAsync(request).ConfigureAwait(false);
                    var result = await _runDetectAsync(CancellationToken.None).ConfigureAwait(false);
                    // Every detection outcome is sent with HTTP 200, so the page must read the
                    // status field: "supported", "unsupported", "handshake_failed" or "error".
                    if (result.IsSupported)
                    {
                        _logger?.Info("BRIDGE_DETECT_RESULT_SUCCESS");
                        var specs = MapSpecs(result.Specs);
                        var ok = new BridgeDetectSuccessDto
                        {
                            Ok = true,
                            Status = "supported",
                            ModelCode = result.ModelCode ?? "",
                            ProductName = result.ProductName ?? "",
                            ServiceTag = result.ServiceTag ?? "",
                            ImageUrl = result.ImageUrl ?? "",
                            Specs = specs
                        };
                        await SendJsonAsync(response, 200, ok).ConfigureAwait(false);
                        return;
                    }
                    if (result.IsUnsupported)
                    {
                        _logger?.Info("BRIDGE_DETECT_RESULT_FAIL");
                        await SendJsonAsync(response, 200, new BridgeDetectUnsupportedDto
                        {
                            Ok = false,
                            Status = "unsupported",
                            Message = result.Message ?? "This application is only for ElneZo devices."
                        }).ConfigureAwait(false);
                        return;
                    }
                    _logger?.Info("BRIDGE_DETECT_RESULT_FAIL");
                    // A HandshakeFailed result is reported as "handshake_failed"; Error and any
                    // other non-supported, non-unsupported result become "error".
                    var code = result.IsHandshakeFailed ? "handshake_failed" : "error";
                    var msg = result.Message ?? "Detection failed.";
                    await SendJsonAsync(response, 200, new BridgeErrorDto
                    {
                        Ok = false,
                        Status = code,
                        Message = msg
                    }).ConfigureAwait(false);
                    return;
                }
                catch (Exception ex)
                {
                    // The exception text goes only to the log; the client gets the same generic
                    // message as an ordinary failed detection.
                    _logger?.Warn("bridge_detect_exception", ex.Message);
                    _logger?.Info("BRIDGE_DETECT_RESULT_FAIL");
                    await SendJsonAsync(response, 200, new BridgeErrorDto
                    {
                        Ok = false,
                        Status = "error",
                        Message = "Detection failed."
                    }).ConfigureAwait(false);
                    return;
                }
            }

            await SendJsonAsync(response, 404, new BridgeErrorDto
            {
                Ok = false,
                Status = "not_found",
                Message = "not found"
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // If the 500 response cannot be written, for example because the body was already
            // sent, the handler falls back to just closing the output stream.
            try
            {
                _logger?.Warn("bridge_handle_request_failed", ex.Message);
                await SendJsonAsync(response, 500, new BridgeErrorDto
                {
                    Ok = false,
                    Status = "error",
                    Message = "internal error"
                }).ConfigureAwait(false);
            }
            catch
            {
                try
                {
                    response.OutputStream.Close();
                }
                catch
                {
                    // ignore
                }
            }
        }
    }

    /// <summary>
    /// An origin is allowed when its scheme, host and port match either configured site URL; the
    /// path is ignored. The built-in default URL is tried only when neither key is set, so a
    /// configured but unparsable URL makes every origin fail.
    /// </summary>
    private bool IsAllowedOrigin(string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var originUri)) return false;
        var anyConfigured = false;
        foreach (var key in new[] { "SupportAssist:HandshakeReturnUrl", "SupportAssist:DriversPageUrl" })
        {
            var configured = (_config[key] ?? "").Trim();
            if (string.IsNullOrWhiteSpace(configured)) continue;
            anyConfigured = true;
            if (Uri.TryCreate(configured, UriKind.Absolute, out var siteUri) && IsSameOrigin(siteUri, originUri)) return true;
        }
        return !anyConfigured
            && Uri.TryCreate("https://www.elnezo.example/support/drivers", UriKind.Absolute, out var defaultUri)
            && IsSameOrigin(defaultUri, originUri);
    }

    private static bool IsSameOrigin(Uri a, Uri b)
    {
        // SchemeAndServer covers scheme, host and port, compared case-insensitively; an origin
        // that differs only in scheme or port does not match.
        return Uri.Compare(a, b, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// The Bearer form wins when present, so "Bearer xyz" yields "xyz". Otherwise the
    /// X-SupportAssist-Token header is returned as is, or an empty string when it is absent.
    /// </summary>
    private static string GetProvidedToken(HttpListenerRequest request)
    {
        var auth = request.Headers["Authorization"];
        if (!string.IsNullOrWhiteSpace(auth) && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            // Seven is the length of "Bearer " including the space.
            return auth[7..].Trim();
        }
        return request.Headers["X-SupportAssist-Token"] ?? "";
    }

    /// <summary>
    /// Read errors are swallowed so that a broken request body does not stop detection.
    /// </summary>
    private static async Task DrainBodyAsync(HttpListenerRequest request)
    {
        try
        {
            using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8);
            _ = await reader.ReadToEndAsync().ConfigureAwait(false);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Null specs map to four empty strings, so the JSON always carries all four keys.
    /// </summary>
    private static BridgeSpecsDto MapSpecs(DetectSpecs? specs)
    {
        if (specs == null) return new BridgeSpecsDto();
        return new BridgeSpecsDto
        {
            Cpu = specs.Cpu ?? "",
            Ram = specs.Ram ?? "",
            Storage = specs.Storage ?? "",
            Display = specs.Display ?? ""
        };
    }

    /// <summary>
    /// Called for every JSON reply and for preflights; failures are ignored so the headers never
    /// stop the response from being sent.
    /// </summary>
    private static void AddCorsHeaders(HttpListenerResponse response)
    {
        try
        {
            response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Authorization, X-SupportAssist-Token");
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Sets status and headers, writes the whole serialized body with an explicit length, then
    /// closes the stream, which completes the response. It must be the last thing done with a
    /// response.
    /// </summary>
    private static async Task SendJsonAsync(HttpListenerResponse response, int statusCode, object payload)
    {
        response.StatusCode = statusCode;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentEncoding = Encoding.UTF8;
        AddCorsHeaders(response);

        var json = JsonSerializer.Serialize(payload, JsonOpts);
        var bytes = Encoding.UTF8.GetBytes(json);
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes, CancellationToken.None).ConfigureAwait(false);
        response.OutputStream.Close();
    }

    /// <summary>
    /// A null naming policy leaves key names to the JsonPropertyName attributes, giving snake_case
    /// keys such as model_code; null properties are left out of the output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Reply to GET /ping: app name and the current application version.
    /// </summary>
    private sealed class BridgePingDto
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("app")] public string App { get; set; } = "";
        [JsonPropertyName("version")] public string Version { get; set; } = "";
    }

    /// <summary>
    /// Reply for a supported device; missing values from the detection result are sent as empty
    /// strings.
    /// </summary>
    private sealed class BridgeDetectSuccessDto
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("model_code")] public string ModelCode { get; set; } = "";
        [JsonPropertyName("product_name")] public string ProductName { get; set; } = "";
        [JsonPropertyName("service_tag")] public string ServiceTag { get; set; } = "";
        [JsonPropertyName("image_url")] public string ImageUrl { get; set; } = "";
        [JsonPropertyName("specs")] public BridgeSpecsDto Specs { get; set; } = new();
    }

    private sealed class BridgeSpecsDto
    {
        [JsonPropertyName("cpu")] public string Cpu { get; set; } = "";
        [JsonPropertyName("ram")] public string Ram { get; set; } = "";
        [JsonPropertyName("storage")] public string Storage { get; set; } = "";
        [JsonPropertyName("display")] public string Display { get; set; } = "";
    }

    /// <summary>
    /// Same shape as BridgeErrorDto; used only for the "unsupported" outcome.
    /// </summary>
    private sealed class BridgeDetectUnsupportedDto
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("message")] public string Message { get; set; } = "";
    }

    /// <summary>
    /// Shared body for forbidden, unauthorized, not_found, handshake_failed and error replies.
    /// </summary>
    private sealed class BridgeErrorDto
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("message")] public string Message { get; set; } = "";
    }
}
