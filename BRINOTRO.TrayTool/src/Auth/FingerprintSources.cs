using System.Management;
using System.Net.NetworkInformation;

namespace BRINOTRO.TrayTool.Auth
{
    /// <summary>Hardware sources both device fingerprints read: one WMI property and the primary NIC's MAC.</summary>
    internal static class FingerprintSources
    {
        /// <summary>First non-empty value of <paramref name="property"/>; null when WMI fails or has none.</summary>
        internal static string? QueryWmi(string query, string property, TimeSpan timeout)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(query) { Options = { Timeout = timeout } };
                foreach (var obj in searcher.Get())
                {
                    using (obj)
                    {
                        var value = obj[property]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(value)) return value;
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>MAC of the first running, non-loopback adapter (12 hex digits), or "".</summary>
        internal static string PrimaryMac()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .FirstOrDefault(mac => mac.Length == 12) ?? "";
            }
            catch (Exception) { return ""; }
        }
    }

    public static partial class DeviceFingerprint
    {
        private static string? QueryWmi(string query, string property) => FingerprintSources.QueryWmi(query, property, WmiTimeout);
        private static string GetPrimaryMacAddress() => FingerprintSources.PrimaryMac();
    }
}

namespace BRINOTRO.TrayTool.Auth.Lfv
{
    public static partial class LfvDeviceFingerprint7D
    {
        private static string? QueryWmi(string query, string property) => FingerprintSources.QueryWmi(query, property, WmiTimeout);
        private static string GetPrimaryMac() => NormalizeMac(FingerprintSources.PrimaryMac()) ?? "";
    }
}
