using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Core.Net
{
    /// <summary>
    /// ApiClient sends requests to the backend.
    ///
    /// It uses HTTPS only and sends a clear User-Agent header.
    /// Backend endpoints (paths are configurable):
    ///   POST {base}/api/supportassist/handshake
    ///   POST {base}/api/supportassist/identify
    /// </summary>
    public sealed class ApiClient
    {
        private readonly IConfiguration _config;
        private readonly Logger _logger;
        private readonly Uri _baseUri;
        private readonly HttpClient _http;

        public ApiClient(IConfiguration config, Logger logger)
        {
            _config = Guard.NotNull(config, nameof(config));
            _logger = Guard.NotNull(logger, nameof(logger));

            // Resolve and validate the base URL at construction time.
            if (!Uri.TryCreate((_config["SupportAssist:ApiBaseUrl"] ?? _config["SupportAssist:BaseUrl"] ?? "").Trim(), UriKind.Absolute, out var baseUri))
            {
                // The ApiBaseUrl key is read first and BaseUrl only when ApiBaseUrl is absent; an
                // empty or relative value from either ends up here.
                throw new InvalidOperationException("SupportAssist:ApiBaseUrl must be an absolute URL.");
            }
            if (!string.Equals(baseUri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
            {
                // The scheme is checked once here, and PostAsync checks it again on every resolved
                // URL, so a non-HTTPS base never reaches SendAsync.
                throw new InvalidOperationException("SupportAssist:ApiBaseUrl must use HTTPS.");
            }

            // Ensure the base URL ends with '/' so PostAsync can resolve relative paths.
            var baseString = baseUri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal)
                ? baseUri.AbsoluteUri
                : baseUri.AbsoluteUri + "/";

            _baseUri = new Uri(baseString, UriKind.Absolute);

            // Timeout is configurable (defensive clamp).
            // A missing or non-numeric value keeps the default of 15 seconds.
            if (!int.TryParse(_config["SupportAssist:HttpTimeoutSeconds"], out var timeoutSeconds))
                timeoutSeconds = 15;
            // Keeps the timeout within 5 to 60 seconds; what Guard.InRange does with an
            // out-of-range value is decided there.
            timeoutSeconds = Guard.InRange(timeoutSeconds, 5, 60, "SupportAssist:HttpTimeoutSeconds");

            // One HttpClient per ApiClient, kept for the object's lifetime and never disposed
            // here, so connections are reused across calls.
            _http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(timeoutSeconds)
            };

            // Use tray app version in User-Agent so the backend can correlate requests to releases.
            _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("ElneZoSupportAssist", VersionUtil.GetAppVersion()));
        }

        /// <summary>
        /// POST /api/supportassist/handshake.
        /// </summary>
        public async Task<HandshakeResponse> HandshakeAsync(Guid installationId, string returnUrl, CancellationToken ct = default)
        {
            // Only the installation id and app version are logged, never the return URL.
            _logger.Info($"handshake start installation_id={installationId} app_version={VersionUtil.GetAppVersion()}");
            var req = new HandshakeRequest
            {
                InstallationId = installationId.ToString(),
                AppVersion = VersionUtil.GetAppVersion(),
                ReturnUrl = returnUrl ?? ""
            };

            var path = ConfigPathOrDefault("SupportAssist:HandshakePath", "/api/supportassist/handshake");
            var resp = await PostAsync<HandshakeRequest, HandshakeResponse>(path, req, ct).ConfigureAwait(false);
            // A null result covers network failure, a blocked URL, an empty body and unparseable
            // JSON; callers always get a non-null response with Ok false.
            return resp ?? new HandshakeResponse { Ok = false, Error = "invalid_response" };
        }

        /// <summary>
        /// POST /api/supportassist/identify — correlate device identifiers with panel product.
        /// </summary>
        public async Task<IdentifyResponse> IdentifyDeviceAsync(DetectIdentifyRequest req, CancellationToken ct = default)
        {
            // Only the first 8 characters of the UUID reach the log, via UuidPreview.
            _logger.Info("identify_device start uuid_preview=" + UuidPreview(req.Uuid));
            var path = ConfigPathOrDefault("SupportAssist:IdentifyPath", "/api/supportassist/identify");
            var resp = await PostAsync<DetectIdentifyRequest, IdentifyResponse>(path, req, ct).ConfigureAwait(false);
            // Same null-to-failure mapping as HandshakeAsync, with the reason carried in Message
            // rather than Error.
            return resp ?? new IdentifyResponse { Ok = false, Message = "invalid_response" };
        }

        /// <summary>
        /// Returns "none" for a null or blank value, the whole value up to 8 characters, or the
        /// first 8 plus an ellipsis, e.g. "4C4C4544-0042…" becomes "4C4C4544…".
        /// </summary>
        private static string UuidPreview(string uuid)
        {
            if (string.IsNullOrWhiteSpace(uuid)) return "none";
            if (uuid.Length <= 8) return uuid;
            return uuid.Substring(0, 8) + "…";
        }

        /// <summary>
        /// Legacy identify with token (retained for compatibility).
        /// </summary>
        public async Task<IdentifyResponse> IdentifyAsync(string token, Guid installationId, DeviceInfo sanitizedDevice)
        {
            _logger.Info($"identify start installation_id={installationId} app_version={VersionUtil.GetAppVersion()}");

            var req = new IdentifyRequest
            {
                Token = token,
                InstallationId = installationId.ToString(),
                AppVersion = VersionUtil.GetAppVersion(),
                Device = IdentifyDevicePayload.FromDeviceInfo(sanitizedDevice)
            };

            // The legacy identify and the device identify share one configured path, so changing
            // IdentifyPath moves both.
            var path = ConfigPathOrDefault("SupportAssist:IdentifyPath", "/api/supportassist/identify");
            // No cancellation token is passed, so this call can only end by completing or by the
            // HttpClient timeout.
            var resp = await PostAsync<IdentifyRequest, IdentifyResponse>(path, req).ConfigureAwait(false);
            return resp ?? new IdentifyResponse { Ok = false, Message = "invalid_response" };
        }

        /// <summary>
        /// Legacy identify using a service tag payload (retained for compatibility).
        /// Use IdentifyDeviceAsync or HandshakeAsync + IdentifyAsync instead.
        /// </summary>
        [Obsolete("Use HandshakeAsync + IdentifyDeviceAsync instead.")]
        public async Task<IdentifyResponse> IdentifyByServiceTagAsync(Identity.ServiceTagPayload payload, string channel)
        {
            _logger.Info("identify_by_service_tag start channel=" + channel + " app_version=" + VersionUtil.GetAppVersion());
            var req = new IdentifyByServiceTagRequest
            {
                ServiceTag = payload.ServiceTag,
                ModelHint = payload.ModelHint,
                Manufacturer = payload.Manufacturer,
                BiosSerialHash = payload.BiosSerialHash,
                Uuid = payload.Uuid,
                AppVersion = VersionUtil.GetAppVersion(),
                Channel = channel
            };
            var path = ConfigPathOrDefault("SupportAssist:IdentifyPath", "/api/supportassist/identify");
            var resp = await PostAsync<IdentifyByServiceTagRequest, IdentifyResponse>(path, req).ConfigureAwait(false);
            return resp ?? new IdentifyResponse { Ok = false, Message = "invalid_response" };
        }

        /// <summary>
        /// Never throws: any failure is logged and turned into default(TResp), so callers must
        /// treat null as failure.
        /// </summary>
        private async Task<TResp> PostAsync<TReq, TResp>(string path, TReq req, CancellationToken ct = default)
        {
            try
            {
                // Important:
                // `new Uri(_baseUri, path)` can DROP the existing base path when `path` starts with '/'.
                // Example: base=https://host/ui/ + path=/api/... => https://host/api/... (WRONG)
                //
                // We always normalize to a relative path (no leading '/') and resolve against the base URI.
                var p = (path ?? "").Trim();
                while (p.StartsWith("/")) p = p.Substring(1);

                // If someone passes an absolute URL by mistake, only allow https and same host as ApiBaseUrl.
                if (Uri.TryCreate(p, UriKind.Absolute, out var abs))
                {
                    if (!string.Equals(abs.Scheme, "https", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.Warn("api_non_https", "Blocked non-HTTPS absolute URL.");
                        return default;
                    }
                    if (!string.Equals(abs.Host, _baseUri.Host, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.Warn("api_host_mismatch", "Blocked absolute URL with unexpected host.");
                        return default;
                    }
                    // If it is absolute but same host, accept but still resolve by converting to its path+query.
                    p = abs.PathAndQuery.TrimStart('/');
                }

                // By this point p has no leading '/', so the base path is kept during resolution.
                var uri = new Uri(_baseUri, p);

                // Hard stop: never allow plain HTTP.
                if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Warn("api_non_https", "Blocked non-HTTPS URL.");
                    return default;
                }

                // Serialization sits inside the try, so a payload that can't be serialized also
                // ends up as a default return.
                var json = JsonUtil.Serialize(req);

                using var msg = new HttpRequestMessage(HttpMethod.Post, uri);
                msg.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                msg.Content = new StringContent(json, Encoding.UTF8, "application/json");

                // Disposing the response releases the connection once the body has been read.
                using var resp = await _http.SendAsync(msg, ct).ConfigureAwait(false);

                // The body is read before checking the status so that error responses can still be
                // parsed into TResp.
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                // Even for non-2xx we may still want the error body (validation errors).
                if (!resp.IsSuccessStatusCode)
                {
                    // The log holds the configured path and status code only, not the response
                    // body.
                    _logger.Warn("api_http_error", $"HTTP {(int)resp.StatusCode} from {path}.");
                    // Attempt to deserialize anyway (some endpoints return structured errors).
                    return TryDeserialize<TResp>(body);
                }

                return TryDeserialize<TResp>(body);
            }
            catch (Exception ex)
            {
                // Network errors, DNS failures, TLS issues.
                // We return default so callers can show "network error" safely.
                _logger.Error("api_call_failed", ex);
                // Cancellation from ct is caught here as well, so a cancelled call looks the same
                // as a network failure.
                return default;
            }
        }

        private T TryDeserialize<T>(string json)
        {
            try
            {
                // An empty body, as with 204 or some error responses, gives default without
                // logging an error.
                if (string.IsNullOrWhiteSpace(json))
                {
                    return default;
                }

                // JSON that parses but doesn't match TResp's shape gives an object with unset
                // fields, not null.
                return JsonSerializer.Deserialize<T>(json, JsonUtil.SerializerOptions);
            }
            catch (Exception ex)
            {
                _logger.Error("api_deserialize_failed", ex);
                return default;
            }
        }

        private string ConfigPathOrDefault(string key, string fallback)
        {
            var p = (_config[key] ?? "").Trim();
            // A blank or missing key falls back to the built-in path; whatever value is used has
            // its leading '/' removed in PostAsync.
            return string.IsNullOrWhiteSpace(p) ? fallback : p;
        }
    }

    /// <summary>
    /// Canonical device payload sent to /api/supportassist/identify.
    ///
    /// Keys must match panel expectations: manufacturer, model, bios_version, serial_hash.
    /// </summary>
    public sealed class IdentifyDevicePayload
    {
        [JsonPropertyName("manufacturer")]
        public string Manufacturer { get; set; }

        [JsonPropertyName("model")]
        public string Model { get; set; }

        [JsonPropertyName("bios_version")]
        public string BiosVersion { get; set; }

        [JsonPropertyName("serial_hash")]
        public string SerialHash { get; set; }

        [JsonPropertyName("cpu_name")]
        public string CpuName { get; set; }

        [JsonPropertyName("ram_gb")]
        public int? RamGb { get; set; }

        [JsonPropertyName("os")]
        public string Os { get; set; }

        [JsonPropertyName("arch")]
        public string Arch { get; set; }

        /// <summary>
        /// Copies the fields as they are; d must not be null.
        /// </summary>
        public static IdentifyDevicePayload FromDeviceInfo(DeviceInfo d)
        {
            return new IdentifyDevicePayload
            {
                Manufacturer = d.Manufacturer,
                Model = d.Model,
                BiosVersion = d.BiosVersion,
                SerialHash = d.SerialHash,
                CpuName = d.CpuName,
                RamGb = d.RamGb,
                Os = d.Os,
                Arch = d.Arch
            };
        }
    }
}
