/*
 * Classifies IP strings as private LAN IPv4 addresses and shortens IDs for logging, the same way
 * as TTNetProCandidatePool.Safe.
 */
using System.Net;

namespace BRINOTRO.TrayTool.TTNet.Pro.Connection;

/// <summary>
/// TTNet 共用工具方法（IP 判斷）。
/// </summary>
internal static class TTNetUtils
{
    /// <summary>
    /// 判斷 IP 是否為私有 LAN 位址（RFC 1918 + 169.254 link-local）。
    /// </summary>
    public static bool IsPrivateIpAddress(string ipString)
    {
        // Unparsable strings and IPv6 addresses return false, so callers treat them as
        // non-private.
        if (!IPAddress.TryParse(ipString, out var ip)) return false;
        if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;

        byte[] b = ip.GetAddressBytes();
        if (b[0] == 10) return true;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
        if (b[0] == 192 && b[1] == 168) return true;
        if (b[0] == 169 && b[1] == 254) return true;

        return false;
    }

    public static string SafeShort(string ttid)
        => ttid.Length >= 8 ? ttid[..8] + "…" : ttid;
}
