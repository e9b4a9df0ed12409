using System.Text.Json.Serialization;

namespace ElneZo.SupportAssist.Core.Net
{
    /// <summary>
    /// Specifications returned by the panel identify endpoint.
    /// </summary>
    public sealed class DetectSpecs
    {
        /// <summary>
        /// The JSON names must match what the identify endpoint returns; fields that are absent
        /// stay null.
        /// </summary>
        [JsonPropertyName("cpu")]
        public string Cpu { get; set; }

        [JsonPropertyName("ram")]
        public string Ram { get; set; }

        [JsonPropertyName("storage")]
        public string Storage { get; set; }

        [JsonPropertyName("display")]
        public string Display { get; set; }
    }

    /// <summary>
    /// Actions returned by the panel identify endpoint.
    /// </summary>
    public sealed class IdentifyActions
    {
        [JsonPropertyName("drivers_page")]
        public string DriversPage { get; set; }

        /// <summary>
        /// When the key is absent this stays false.
        /// </summary>
        [JsonPropertyName("download_groups_available")]
        public bool DownloadGroupsAvailable { get; set; }
    }
}
