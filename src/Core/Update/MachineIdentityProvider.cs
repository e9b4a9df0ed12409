/*
 * Derives a machine identifier by trying hardware and OS sources in a fixed order and caching the
 * first non-blank result in the instance. GetMachineId tries the BIOS serial through WMI, then the
 * Windows MachineGuid registry value, then a MAC address, and finally a random GUID. Each probe
 * swallows its own errors and returns null, so the chain moves on to the next source. Only the
 * random-GUID fallback differs between instances.
 */
using System.Net.NetworkInformation;
using Microsoft.Win32;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Core.Update;

/// <summary>
/// Provides stable machine identity.
/// Priority: BIOS SerialNumber → MachineGuid → MAC (physical NIC). Not a full IP fingerprint.
/// </summary>
public sealed class MachineIdentityProvider
{
    /// <summary>
    /// Set on the first GetMachineId call and returned unchanged afterwards, even when it holds the
    /// random fallback.
    /// </summary>
    private string? _cachedId;

    /// <summary>
    /// Stable logical machine ID for the lifetime of this app process. Recomputed per process;
    /// same BIOS/MachineGuid/MAC yields the same ID across reboots and network changes.
    /// </summary>
    public string GetMachineId()
    {
        if (_cachedId != null)
            return _cachedId;
        _cachedId = TryGetBiosSerial()
                    ?? TryGetMachineGuid()
                    ?? TryGetMacAddress()
                    ?? Guid.NewGuid().ToString("N");
        return _cachedId;
    }

    private static string? TryGetBiosSerial()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
            // Returns the first BIOS object whose serial is non-blank after trimming; empty or
            // whitespace-only serials are skipped.
            foreach (System.Management.ManagementBaseObject obj in searcher.Get())
            {
                var value = obj["SerialNumber"]?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
        }
        catch
        {
            // Skip on failure
        }

        return null;
    }

    private static string? TryGetMachineGuid()
    {
        try
        {
            var value = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                "MachineGuid",
                null) as string;
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        catch
        {
            // Skip on failure
        }

        return null;
    }

    private static string? TryGetMacAddress()
    {
        try
        {
            // Loopback adapters, tunnel adapters and adapters with an empty address are excluded.
            // Wired adapters sort before Wi-Fi and Wi-Fi before all others, with the adapter name
            // breaking ties, so the same adapter is chosen while the adapter set stays the same.
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                            && !string.IsNullOrWhiteSpace(n.GetPhysicalAddress().ToString()))
                .OrderBy(n => NicTypeSortOrder(n.NetworkInterfaceType))
                .ThenBy(n => n.Name)
                .FirstOrDefault();
            if (nic != null)
            {
                var mac = nic.GetPhysicalAddress().ToString();
                if (!string.IsNullOrWhiteSpace(mac))
                    return mac;
            }
        }
        catch
        {
            // Skip on failure
        }

        return null;
    }

    private static int NicTypeSortOrder(NetworkInterfaceType type)
    {
        return type switch
        {
            NetworkInterfaceType.Ethernet => 0,
            NetworkInterfaceType.GigabitEthernet => 0,
            NetworkInterfaceType.Wireless80211 => 1,
            _ => 2
        };
    }
}
