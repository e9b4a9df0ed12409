using System.Text.Json.Serialization;

namespace ElneZo.SupportAssist.Core.Net
{
    /// <summary>
    /// Body of POST /api/supportassist/handshake.
    /// </summary>
    public sealed class HandshakeRequest
    {
        [JsonPropertyName("installation_id")]
        public string? InstallationId { get; set; }

        [JsonPropertyName("app_version")]
        public string? AppVersion { get; set; }

        [JsonPropertyName("return_url")]
        public string? ReturnUrl { get; set; }
    }

    /// <summary>
    /// Answer of the handshake endpoint: a short-lived token on success, an error otherwise.
    /// </summary>
    public sealed class HandshakeResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("token")]
        public string? Token { get; set; }

        [JsonPropertyName("expires_in")]
        public int? ExpiresIn { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }

    /// <summary>
    /// Body of POST /api/supportassist/identify for the system UUID flow.
    /// </summary>
    public sealed class DetectIdentifyRequest
    {
        [JsonPropertyName("uuid")]
        public string? Uuid { get; set; }

        [JsonPropertyName("token")]
        public string? Token { get; set; }

        [JsonPropertyName("installation_id")]
        public string? InstallationId { get; set; }

        [JsonPropertyName("app_version")]
        public string? AppVersion { get; set; }

        [JsonPropertyName("channel")]
        public string? Channel { get; set; }
    }

    /// <summary>
    /// Body of the legacy identify call with a device payload.
    /// </summary>
    public sealed class IdentifyRequest
    {
        [JsonPropertyName("token")]
        public string? Token { get; set; }

        [JsonPropertyName("installation_id")]
        public string? InstallationId { get; set; }

        [JsonPropertyName("app_version")]
        public string? AppVersion { get; set; }

        [JsonPropertyName("device")]
        public IdentifyDevicePayload? Device { get; set; }
    }

    /// <summary>
    /// Body of the legacy identify call with a service tag payload.
    /// </summary>
    public sealed class IdentifyByServiceTagRequest
    {
        [JsonPropertyName("service_tag")]
        public string? ServiceTag { get; set; }

        [JsonPropertyName("model_hint")]
        public string? ModelHint { get; set; }

        [JsonPropertyName("manufacturer")]
        public string? Manufacturer { get; set; }

        [JsonPropertyName("bios_serial_hash")]
        public string? BiosSerialHash { get; set; }

        [JsonPropertyName("uuid")]
        public string? Uuid { get; set; }

        [JsonPropertyName("app_version")]
        public string? AppVersion { get; set; }

        [JsonPropertyName("channel")]
        public string? Channel { get; set; }
    }

    /// <summary>
    /// Answer of the identify endpoint; status is supported, unsupported or error.
    /// </summary>
    public sealed class IdentifyResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("status")]
        public string? Status { get; set; }

        [JsonPropertyName("model_code")]
        public string? ModelCode { get; set; }

        [JsonPropertyName("product_name")]
        public string? ProductName { get; set; }

        [JsonPropertyName("service_tag")]
        public string? ServiceTag { get; set; }

        [JsonPropertyName("image_url")]
        public string? ImageUrl { get; set; }

        [JsonPropertyName("specs")]
        public DetectSpecs? Specs { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    /// <summary>
    /// Sanitized device data for the legacy identify call; copied into IdentifyDevicePayload.
    /// </summary>
    public sealed class DeviceInfo
    {
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        public string? BiosVersion { get; set; }
        public string? SerialHash { get; set; }
        public string? CpuName { get; set; }
        public int? RamGb { get; set; }
        public string? Os { get; set; }
        public string? Arch { get; set; }
    }
}
