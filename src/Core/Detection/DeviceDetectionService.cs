/*
 * Performs two-step device detection. A handshake keyed by the persisted installation id obtains a
 * token; the machine's raw UUID is then sent with that token to the identify endpoint, and the
 * reply is mapped to a DetectResult. The parameterless RunDetectAsync picks the handshake return
 * URL from configuration and calls the overload that runs both steps in order, reaching identify
 * only after a successful handshake. HandshakeAsync and IdentifyDeviceAsync are also public, and
 * both turn null or not-ok API replies into failure results.
 */
using Microsoft.Extensions.Configuration;
using ElneZo.SupportAssist.Core.Identity;
using ElneZo.SupportAssist.Core.Net;
using ElneZo.SupportAssist.Core.Storage;
using ElneZo.SupportAssist.Core.Update;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Core.Detection;

/// <summary>
/// Orchestrates handshake and identify API flow. No UI.
/// </summary>
public sealed class DeviceDetectionService
{
    private readonly IConfiguration _config;
    private readonly Logger _logger;
    private readonly InstallationStore _installationStore;
    private readonly UuidCollector _uuidCollector;
    private readonly ApiClient _api;
    private readonly ChannelSelector _channelSelector;

    public DeviceDetectionService(
        IConfiguration config,
        Logger logger,
        InstallationStore installationStore,
        UuidCollector uuidCollector,
        ApiClient api,
        ChannelSelector channelSelector)
    {
        _config = Guard.NotNull(config, nameof(config));
        _logger = Guard.NotNull(logger, nameof(logger));
        _installationStore = Guard.NotNull(installationStore, nameof(installationStore));
        _uuidCollector = Guard.NotNull(uuidCollector, nameof(uuidCollector));
        _api = Guard.NotNull(api, nameof(api));
        _channelSelector = Guard.NotNull(channelSelector, nameof(channelSelector));
    }

    /// <summary>
    /// Runs full detection flow using handshake return URL from configuration (or default drivers page).
    /// </summary>
    public Task<DetectResult> RunDetectAsync(CancellationToken ct = default)
    {
        // Precedence is HandshakeReturnUrl, then DriversPageUrl, then a fixed default; blank or
        // whitespace values count as missing. The bridge's origin check reads the same two keys.
        var returnUrl = (_config["SupportAssist:HandshakeReturnUrl"] ?? "").Trim();
        if (string.IsNullOrWhiteSpace(returnUrl))
        {
            returnUrl = (_config["SupportAssist:DriversPageUrl"] ?? "").Trim();
        }
        if (string.IsNullOrWhiteSpace(returnUrl))
        {
            returnUrl = "https://www.elnezo.example/support/drivers";
        }
        return RunDetectAsync(returnUrl, ct);
    }

    /// <summary>
    /// Runs full detection flow with explicit return URL for handshake.
    /// Installation UUID + handshake first, then local system UUID + identify (device registration).
    /// </summary>
    public async Task<DetectResult> RunDetectAsync(string returnUrl, CancellationToken ct = default)
    {
        _logger.Info("detect_run_start");

        // The same id is sent to the handshake and, as a string, to identify.
        var installationId = await _installationStore.GetOrCreateInstallationIdAsync().ConfigureAwait(false);
        _logger.Info("detect_installation_id=" + installationId);

        // 1) Installation-based handshake (token received before any device registration)
        var handshake = await HandshakeAsync(installationId, returnUrl, ct).ConfigureAwait(false);
        // A failed handshake stops the run before the UUID is read and becomes HandshakeFailed,
        // which the bridge reports as "handshake_failed".
        if (!handshake.IsSuccess)
        {
            _logger.Warn("detect_handshake_failed", handshake.ErrorMessage ?? "unknown");
            return DetectResult.HandshakeFailed(handshake.ErrorMessage ?? "Handshake failed.");
        }
        _logger.Info("detect_handshake_success");

        // 2) Device detection: local UUID + identify
        var uuid = _uuidCollector.GetRawUuid();
        // A blank UUID ends the run with Error, and identify is not called.
        if (string.IsNullOrWhiteSpace(uuid))
        {
            _logger.Warn("detect_missing_uuid", "No UUID available from system.");
            return DetectResult.Error("Missing UUID");
        }
        _logger.Info("detect_uuid_used uuid_preview=" + UuidPreview(uuid));

        // The null-forgiving operator holds because HandshakeAsync reports success only when the
        // token is non-blank.
        return await IdentifyDeviceAsync(uuid, handshake.Token!, installationId.ToString(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Calls handshake endpoint. Returns success with token or failure with error.
    /// </summary>
    /// <param name="installationId">Persisted local installation id.</param>
    public async Task<HandshakeResult> HandshakeAsync(Guid installationId, string returnUrl, CancellationToken ct = default)
    {
        // Succeeds only when the reply is non-null, ok and carries a non-blank token. A missing
        // expiry defaults to 300.
        _logger.Info("handshake_request_start");
        var response = await _api.HandshakeAsync(installationId, returnUrl, ct).ConfigureAwait(false);
        if (response == null)
        {
            _logger.Warn("handshake_response_null", "Invalid response");
            return HandshakeResult.CreateFailed("Invalid response");
        }
        // The server's error text is preferred; without one, the log records "no_token" and the
        // result carries a generic message.
        if (!response.Ok || string.IsNullOrWhiteSpace(response.Token))
        {
            _logger.Warn("handshake_failed", response.Error ?? "no_token");
            return HandshakeResult.CreateFailed(response.Error ?? "Handshake failed.");
        }
        _logger.Info("handshake_success");
        return HandshakeResult.CreateSuccess(
            response.Token,
            installationId.ToString(),
            response.ExpiresIn ?? 300);
    }

    /// <summary>
    /// Calls identify endpoint with UUID and token. Returns mapped result.
    /// </summary>
    public async Task<DetectResult> IdentifyDeviceAsync(string uuid, string token, string installationId, CancellationToken ct = default)
    {
        _logger.Info("identify_request_start");
        // The channel and app version travel with the normalized UUID in the identify request.
        var channel = _channelSelector.GetChannel();
        var request = new DetectIdentifyRequest
        {
            Uuid = NormalizeUuid(uuid),
            Token = token,
            InstallationId = installationId,
            AppVersion = VersionUtil.GetAppVersion(),
            Channel = channel
        };
        var fullUuid = request.Uuid;
        _logger.Info("SA_FULL_UUID: " + fullUuid);
        Console.WriteLine("SA_FULL_UUID=" + fullUuid);
        var response = await _api.IdentifyDeviceAsync(request, ct).ConfigureAwait(false);
        _logger.Info("IDENTIFY_RESPONSE_NULL? " + (response == null ? "YES" : "NO"));
        if (response != null)
        {
            _logger.Info("IDENTIFY_RESPONSE_STATUS=" + (response.Status ?? "<null>"));
            _logger.Info("IDENTIFY_RESPONSE_OK=" + response.Ok.ToString());
            _logger.Info("IDENTIFY_RESPONSE_MODEL_CODE=" + (response.ModelCode ?? "<null>"));
            _logger.Info("IDENTIFY_RESPONSE_PRODUCT_NAME=" + (response.ProductName ?? "<null>"));
            _logger.Info("IDENTIFY_RESPONSE_MESSAGE=" + (response.Message ?? "<null>"));
        }
        _logger.Info($"identify_raw status={response?.Status} ok={response?.Ok} model={response?.ModelCode} message={response?.Message}");

        if (response == null)
        {
            _logger.Warn("identify_response_null", "Invalid response");
            return DetectResult.Error("Invalid response");
        }
        // The status is case-insensitive, and "error" or ok=false takes priority over any status.
        // For example, status "Unsupported" with ok=false gives Error, not Unsupported.
        var status = (response.Status ?? "").ToLowerInvariant();
        if (status == "error" || !response.Ok)
        {
            var msg = response.Message ?? "Identification failed.";
            _logger.Warn("identify_error", msg);
            return DetectResult.Error(msg);
        }
        if (status == "unsupported")
        {
            _logger.Info("identify_unsupported");
            return DetectResult.Unsupported(response.Message ?? "This application is only for ElneZo devices.");
        }
        // A supported reply with an empty model code is still returned as Supported; the gap is
        // only logged.
        if (status == "supported")
        {
            _logger.Info("identify_success model_code=" + response.ModelCode);
            if (string.IsNullOrWhiteSpace(response.ModelCode))
            {
                _logger.Warn("MODEL_CODE_EMPTY_FROM_API", "Identify returned supported but model code is empty.");
            }
            _logger.Info("DETECTRESULT_SUPPORTED_MODEL=" + (response.ModelCode ?? "<null>"));
            _logger.Info("DETECTRESULT_SUPPORTED_NAME=" + (response.ProductName ?? "<null>"));
            return DetectResult.Supported(
                response.ModelCode ?? "",
                response.ProductName ?? "",
                response.ServiceTag,
                response.ImageUrl,
                response.Specs);
        }
        // Any other status with ok=true, including an empty one, is treated as an error.
        _logger.Warn("identify_unexpected", "status=" + status);
        return DetectResult.Error(response.Message ?? "Unexpected response.");
    }

    /// <summary>
    /// Trims, lowercases and cuts to 64 characters, so " ABC-1 " becomes "abc-1"; a blank input
    /// gives an empty string.
    /// </summary>
    private static string NormalizeUuid(string uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return "";
        var v = uuid.Trim().ToLowerInvariant();
        if (v.Length > 64) v = v.Substring(0, 64);
        return v;
    }

    /// <summary>
    /// Keeps the first eight characters plus an ellipsis, so "12345678abcd" logs as "12345678…";
    /// values of eight characters or fewer are logged whole.
    /// </summary>
    private static string UuidPreview(string? uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return "none";
        if (uuid.Length <= 8) return uuid;
        return uuid.Substring(0, 8) + "…";
    }
}
