/*
 * Turns WMI hardware readings into the payload for a service-tag identify request. Generate runs
 * three steps in order: CollectRaw queries four WMI classes through TryWmi, BuildPayload
 * normalizes the strings and hashes the BIOS serial and UUID, and LogPayloadSummary records a
 * shortened view. ResolveServiceTag supplies the tag. It uses the first BIOS or baseboard serial
 * that is not a placeholder, and otherwise derives a "dev-" ID from a hash of all five values. A
 * failed query only logs and leaves its fields null, so every later step accepts nulls.
 */
using System;
using System.Linq;
using System.Text;
using System.Management;
using ElneZo.SupportAssist.Core.Util;
using ElneZo.SupportAssist.Core.Net;

namespace ElneZo.SupportAssist.Core.Identity
{
    /// <summary>
    /// Generates a service tag from OEM hardware data.
    /// Uses the BIOS or baseboard serial when it is usable; otherwise derives
    /// a persistent device ID from a hash of the available hardware values.
    /// </summary>
    public sealed class ServiceTagGenerator
    {
        private readonly Logger _logger;
        private const int MaxServiceTagLen = 64;
        private const int MaxModelHintLen = 128;
        private const int MaxManufacturerLen = 128;

        public ServiceTagGenerator(Logger logger)
        {
            _logger = Guard.NotNull(logger, nameof(logger));
        }

        /// <summary>
        /// Reads BIOS and system WMI data and returns a payload for the service tag identify request.
        /// Never throws; returns a payload with nulls where data is missing.
        /// </summary>
        public ServiceTagPayload Generate()
        {
            var raw = CollectRaw();
            var payload = BuildPayload(raw);
            LogPayloadSummary(payload);
            return payload;
        }

        private RawHardwareValues CollectRaw()
        {
            var raw = new RawHardwareValues();
            // Each query is independent, so a failing class leaves only its own fields null and
            // the others are still read.
            TryWmi("Win32_BIOS", new[] { "SerialNumber" }, mo => raw.BiosSerial = mo["SerialNumber"]?.ToString());
            TryWmi("Win32_ComputerSystemProduct", new[] { "UUID" }, mo => raw.SystemUuid = mo["UUID"]?.ToString());
            TryWmi("Win32_BaseBoard", new[] { "SerialNumber" }, mo => raw.BaseboardSerial = mo["SerialNumber"]?.ToString());
            TryWmi("Win32_ComputerSystem", new[] { "Manufacturer", "Model" }, mo =>
            {
                raw.Manufacturer = mo["Manufacturer"]?.ToString();
                raw.SystemModel = mo["Model"]?.ToString();
            });
            return raw;
        }

        /// <summary>
        /// Builds a WQL query from the class and property names and passes only the first non-null
        /// result object to onFirst. Any exception is logged and swallowed under an event named
        /// from the class, for example service_tag_wmi_win32_bios_failed.
        /// </summary>
        private void TryWmi(string className, string[] properties, Action<ManagementBaseObject> onFirst)
        {
            try
            {
                var propList = string.Join(",", properties);
                using var searcher = new ManagementObjectSearcher("SELECT " + propList + " FROM " + className);
                using var results = searcher.Get();
                foreach (ManagementBaseObject mo in results)
                {
                    if (mo != null)
                    {
                        onFirst(mo);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("service_tag_wmi_" + className.ToLowerInvariant() + "_failed", ex);
            }
        }

        /// <summary>
        /// Lower-case fragments matched by substring against the trimmed, lower-cased serial. A
        /// serial is skipped if it equals "System Serial Number" or merely contains "serial" or
        /// "none".
        /// </summary>
        private static readonly string[] PlaceholderSerials = new[]
        {
            "to be filled by o.e.m.", "o.e.m.", "default string", "none", "system serial number", "serial"
        };

        private ServiceTagPayload BuildPayload(RawHardwareValues raw)
        {
            var manufacturer = Normalize(raw.Manufacturer, MaxManufacturerLen);
            var modelHint = Normalize(raw.SystemModel, MaxModelHintLen);
            var biosSerial = Normalize(raw.BiosSerial, 256);
            var baseboardSerial = Normalize(raw.BaseboardSerial, 256);
            var uuid = Normalize(raw.SystemUuid, MaxServiceTagLen);

            string biosSerialHash = !string.IsNullOrWhiteSpace(biosSerial)
                ? Sha256Util.SerialHashTag(biosSerial)
                : null;
            string uuidHash = !string.IsNullOrWhiteSpace(uuid)
                ? Sha256Util.SerialHashTag(uuid)
                : null;

            string serviceTag = ResolveServiceTag(biosSerial, baseboardSerial, manufacturer, modelHint, uuid);

            // Uuid carries the hash whenever one was computed and falls back to the normalized
            // value only otherwise.
            return new ServiceTagPayload
            {
                ServiceTag = serviceTag,
                ModelHint = modelHint,
                Manufacturer = manufacturer,
                BiosSerialHash = biosSerialHash,
                Uuid = uuidHash ?? uuid
            };
        }

        private string ResolveServiceTag(string biosSerial, string baseboardSerial, string manufacturer, string modelHint, string uuid)
        {
            // Only the first acceptable serial is tried. If filtering leaves it with fewer than
            // four characters, the baseboard serial is not consulted and the fallback ID is used.
            string primary = PickPrimarySerial(biosSerial, baseboardSerial);
            if (!string.IsNullOrWhiteSpace(primary))
            {
                var tag = TruncateForServiceTag(primary);
                // Filtering can shorten a serial that already passed the length check: "A.B.C" has
                // five characters but becomes "ABC", so it falls through to the fallback ID.
                if (tag.Length >= 4)
                {
                    _logger.Info("service_tag_primary: Using OEM serial as service tag.");
                    return tag;
                }
            }

            var fallback = DeriveFallbackId(manufacturer, modelHint, biosSerial, baseboardSerial, uuid);
            _logger.Info("service_tag_fallback: Using derived fallback ID.");
            return fallback;
        }

        private string PickPrimarySerial(string biosSerial, string baseboardSerial)
        {
            foreach (var s in new[] { biosSerial, baseboardSerial })
            {
                if (string.IsNullOrWhiteSpace(s)) continue;
                var lower = s.Trim().ToLowerInvariant();
                if (PlaceholderSerials.Any(p => lower.Contains(p))) continue;
                if (lower.Length >= 4) return s.Trim();
            }
            return null;
        }

        private string DeriveFallbackId(string manufacturer, string modelHint, string biosSerial, string baseboardSerial, string uuid)
        {
            var combined = new StringBuilder();
            // Missing values become empty strings between the "|" separators, so each field keeps
            // its position in the hashed input; a device with only a UUID hashes "||||" followed
            // by that UUID.
            combined.Append(manufacturer ?? "");
            combined.Append("|");
            combined.Append(modelHint ?? "");
            combined.Append("|");
            combined.Append(biosSerial ?? "");
            combined.Append("|");
            combined.Append(baseboardSerial ?? "");
            combined.Append("|");
            combined.Append(uuid ?? "");
            var hex = Sha256Util.Hex(combined.ToString());
            // Keeps at most the first 12 characters of the digest, giving an ID of "dev-" plus up
            // to 12 lower-case characters.
            var short12 = hex.Length > 12 ? hex.Substring(0, 12) : hex;
            return "dev-" + short12.ToLowerInvariant();
        }

        private static string Normalize(string value, int maxLen)
        {
            // Null or whitespace-only input yields null, and so does input that is empty once
            // control characters are removed.
            if (string.IsNullOrWhiteSpace(value)) return null;
            var sb = new StringBuilder();
            foreach (var c in value.Trim())
            {
                if (char.IsControl(c))
                {
                    // Line breaks and tabs become spaces, and every other control character is
                    // dropped. The cap counts characters already kept, so "AB\tCD" with a limit of
                    // 3 gives "AB " and then "AB" after the final trim.
                    if (c == '\r' || c == '\n' || c == '\t')
                    {
                        sb.Append(' ');
                        if (sb.Length >= maxLen) break;
                    }
                    continue;
                }
                sb.Append(c);
                if (sb.Length >= maxLen) break;
            }
            var s = sb.ToString().Trim();
            return s.Length == 0 ? null : s;
        }

        private static string TruncateForServiceTag(string s)
        {
            var sb = new StringBuilder();
            foreach (var c in s)
            {
                // Keeps only letters, digits, "-" and "_", so spaces and punctuation inside a
                // serial are removed rather than replaced.
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                {
                    sb.Append(c);
                    if (sb.Length >= MaxServiceTagLen) break;
                }
            }
            return sb.ToString();
        }

        private void LogPayloadSummary(ServiceTagPayload p)
        {
            // Logs only the first four characters of the tag followed by an ellipsis, plus 0/1
            // flags for model and manufacturer.
            var preview = string.IsNullOrEmpty(p.ServiceTag) ? "none" : (p.ServiceTag.Length > 4 ? p.ServiceTag.Substring(0, 4) + "…" : p.ServiceTag);
            _logger.Info($"service_tag_generated tag_preview={preview} has_model={(string.IsNullOrEmpty(p.ModelHint) ? 0 : 1)} has_mfr={(string.IsNullOrEmpty(p.Manufacturer) ? 0 : 1)}");
        }
    }

    /// <summary>Payload for the service tag identify request.</summary>
    public sealed class ServiceTagPayload
    {
        public string ServiceTag { get; set; }
        public string ModelHint { get; set; }
        public string Manufacturer { get; set; }
        public string BiosSerialHash { get; set; }
        public string Uuid { get; set; }
    }

    /// <summary>Raw WMI values before normalization.</summary>
    internal sealed class RawHardwareValues
    {
        /// <summary>
        /// Each value stays null when its WMI query fails, returns no object or lacks the property.
        /// </summary>
        public string BiosSerial { get; set; }
        public string SystemUuid { get; set; }
        public string BaseboardSerial { get; set; }
        public string SystemModel { get; set; }
        public string Manufacturer { get; set; }
    }
}
