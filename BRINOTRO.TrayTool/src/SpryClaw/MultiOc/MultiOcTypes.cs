using System.Net;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

public enum OcConnectionMode { Active, ActiveRemote, ActiveTunneled, Passive, BranchReverse }
public enum OcTlsMode { Strict, Permissive }
public enum OcConnectionStatus { Disconnected, Connecting, Connected, Error }
public enum SshAuthType { Password, Key, PrivateKey, SshAgent }
public enum SshBackendKind { ConPty, AskPass, BatchMode, StdinPipe, Plink }
public enum ConnectionTierKind { Lan, SshTunnel, Relay }
public enum ConnectionOutcome { Failed, Success, Connected, Cancelled }
public enum ControlMasterState { None, Starting, Ready, Stale, Stopped, Unsupported }
public enum RelayClientState { Idle, Connecting, Connected, Disconnecting }
public enum BranchConnectionStatus { Disconnected, Connected }

/// <summary>One accepted branch link (a WebSocket today).</summary>
public interface IBranchConnection
{
    string RemoteAddress { get; }
    bool IsOpen { get; }
    Task SendAsync(string msgType, object data, CancellationToken ct = default);
    Task CloseAsync(string reason = "");
}

/// <summary>One way of reaching a remote agent (LAN, SSH tunnel, relay), tried in order.</summary>
internal interface IConnectionTier
{
    /// <summary>
    /// IsApplicable is checked before TryConnectAsync, so a tier that does not fit the request is
    /// never attempted.
    /// </summary>
    ConnectionTierKind Kind { get; }
    bool IsApplicable(ConnectionRequest req);
    Task<TierAttemptResult> TryConnectAsync(ConnectionRequest req, IProgress<ConnectionProgress>? progress, CancellationToken ct);
}

public static class IpAddressExtensions
{
    /// <summary>Loopback, link-local or a private (RFC 1918 / ULA) address.</summary>
    public static bool IsLanOrLoopback(this IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal;
        var b = ip.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
    }
}
