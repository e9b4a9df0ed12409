/*
 * Reads the system UUID from WMI, rejects empty or placeholder values, and caps what it returns at
 * 64 characters.
 */
using System;
using System.Linq;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Core.Identity
{
    /// <summary>
    /// Collects the system UUID via WMI Win32_ComputerSystemProduct.
    /// </summary>
    public sealed class UuidCollector
    {
        private readonly Logger _logger;

        /// <summary>
        /// Entries are lower case because IsUsable lower-cases the value before comparing.
        /// </summary>
        private static readonly string[] UnusableValues = { "default string", "to be filled by o.e.m.", "o.e.m.", "none", "" };

        public UuidCollector(Logger logger)
        {
            _logger = Guard.NotNull(logger, nameof(logger));
        }

        /// <summary>
        /// Returns the UUID from Win32_ComputerSystemProduct, or null if missing/unusable.
        /// Never throws; logs on error and returns null.
        /// </summary>
        public string GetRawUuid()
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
                using var results = searcher.Get();
                // Only the first non-null object is examined: usable or not, the method returns
                // from inside the loop, and a query with no objects falls through to null.
                foreach (System.Management.ManagementBaseObject mo in results)
                {
                    if (mo == null) continue;
                    var uuid = mo["UUID"]?.ToString()?.Trim();
                    if (IsUsable(uuid))
                    {
                        return NormalizeUuid(uuid);
                    }
                    _logger.Info("uuid_collector_skipped: UUID empty or placeholder");
                    return null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("uuid_collector_failed", ex);
            }
            return null;
        }

        /// <summary>
        /// Compares the trimmed, lower-cased value for exact equality with each entry, so "None" is
        /// rejected while a value merely containing "none" is accepted.
        /// </summary>
        private static bool IsUsable(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            var lower = value.Trim().ToLowerInvariant();
            return !UnusableValues.Any(u => string.Equals(lower, u, StringComparison.Ordinal));
        }

        private static string NormalizeUuid(string value)
        {
            var v = value.Trim();
            // Longer values are cut, so a 70-character string keeps its first 64 characters.
            if (v.Length > 64) v = v.Substring(0, 64);
            return v;
        }
    }
}
