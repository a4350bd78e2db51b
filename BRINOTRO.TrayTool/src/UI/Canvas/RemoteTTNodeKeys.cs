/*
 * Defines one shared string key per remote-node metadata entry, each under the "tt." prefix, so
 * code that writes an entry and code that reads it agree on its name.
 */
namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>
/// Stable metadata keys for remote BRINOTRO Node canvas nodes.
/// </summary>
internal static class RemoteTTNodeKeys
{
    /// <summary>
    /// As const fields, these values are compiled into each caller, so changing one requires every
    /// caller to be rebuilt.
    /// </summary>
    public const string Ttid = "tt.ttid";
    public const string DisplayName = "tt.displayName";
    public const string NodeState = "tt.nodeState";
    public const string RttMs = "tt.rttMs";
    public const string ScreenCount = "tt.screenCount";
    public const string EdgePairCount = "tt.edgePairCount";
    public const string EdgeDirections = "tt.edgeDirections";
    public const string DiscoverySource = "tt.discoverySource";
    public const string CapabilityFlags = "tt.capabilityFlags";
    public const string PeerPort = "tt.peerPort";
    public const string IsAutoTrust = "tt.isAutoTrust";
    public const string PairedAt = "tt.pairedAt";
    public const string LastSeenAt = "tt.lastSeenAt";
    public const string IpAddress = "tt.ipAddress";
}
