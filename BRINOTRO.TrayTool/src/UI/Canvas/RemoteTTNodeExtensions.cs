/*
 * Extension methods keep per-peer data in a canvas node's Metadata dictionary under keys prefixed
 * "tt." and turn it into display text and colours. Each getter returns a fallback when its key is
 * absent, and the derived helpers (state colour, discovery icon, RTT label and colour, short id,
 * edge summary) are built on those getters. Each setter writes under the same key string its
 * getter reads, so the two must be renamed together. Getters cast the stored object directly, so a
 * value of another type under a key makes the cast throw.
 */
namespace BRINOTRO.TrayTool.UI.Canvas;

public static class RemoteTTNodeExtensions
{
    public static string GetTTTtid(this CanvasNodeVm n)
        => n.Metadata.TryGetValue("tt.ttid", out var v) ? (string)v : string.Empty;
    public static string GetTTDisplayName(this CanvasNodeVm n)
        => n.Metadata.TryGetValue("tt.displayName", out var v) ? (string)v : string.Empty;
    public static string GetTTNodeState(this CanvasNodeVm n)
        => n.Metadata.TryGetValue("tt.nodeState", out var v) ? (string)v : "Unknown";
    /// <summary>
    /// Returns -1 when the key is absent; the RTT label and colour helpers treat any negative value
    /// as "no measurement".
    /// </summary>
    public static int GetTTRttMs(this CanvasNodeVm n)
        => n.Metadata.TryGetValue("tt.rttMs", out var v) ? (int)v : -1;
    public static int GetTTScreenCount(this CanvasNodeVm n)
        => n.Metadata.TryGetValue("tt.screenCount", out var v) ? (int)v : 0;
    public static int GetTTEdgePairCount(this CanvasNodeVm n)
        => n.Metadata.TryGetValue("tt.edgePairCount", out var v) ? (int)v : 0;
    public static string GetTTEdgeDirections(this CanvasNodeVm n)
        => n.Metadata.TryGetValue("tt.edgeDirections", out var v) ? (string)v : string.Empty;
    public static string GetTTDiscoverySource(this CanvasNodeVm n)
        => n.Metadata.TryGetValue("tt.discoverySource", out var v) ? (string)v : string.Empty;
    public static string GetTTCapabilityFlags(this CanvasNodeVm n)
        => n.Metadata.TryGetValue("tt.capabilityFlags", out var v) ? (string)v : "0x0";
    public static int GetTTPeerPort(this CanvasNodeVm n)
        => n.Metadata.TryGetValue("tt.peerPort", out var v) ? (int)v : 0;
    /// <summary>
    /// The &amp;&amp; short-circuits, so the bool cast only runs when the key exists; a missing key
    /// gives false.
    /// </summary>
    public static bool GetTTIsAutoTrust(this CanvasNodeVm n)
        => n.Metadata.TryGetValue("tt.isAutoTrust", out var v) && (bool)v;
    /// <summary>
    /// Returns null when absent; setters store a plain DateTime, and unboxing that into DateTime?
    /// succeeds.
    /// </summary>
    public static DateTime? GetTTPairedAt(this CanvasNodeVm n)
        => n.Metadata.TryGetValue("tt.pairedAt", out var v) ? (DateTime?)v : null;
    public static DateTime? GetTTLastSeenAt(this CanvasNodeVm n)
        => n.Metadata.TryGetValue("tt.lastSeenAt", out var v) ? (DateTime?)v : null;
    public static string GetTTIpAddress(this CanvasNodeVm n)
        => n.Metadata.TryGetValue("tt.ipAddress", out var v) ? (string)v : string.Empty;

    /// <summary>
    /// States not listed, including the "Unknown" fallback from GetTTNodeState, fall to the default
    /// grey-blue.
    /// </summary>
    public static string GetTTStateColorHex(this CanvasNodeVm n) => GetTTNodeState(n) switch
    {
        "Online" => "#4CAF50",
        "Paired" => "#8BC34A",
        "Degraded" => "#FF9800",
        "Pairing" => "#2196F3",
        "Discovered" => "#00BCD4",
        "Offline" => "#9E9E9E",
        "Blocked" => "#F44336",
        "Removed" => "#607D8B",
        _ => "#78909C",
    };

    /// <summary>
    /// An empty source from a missing key gets the question-mark icon.
    /// </summary>
    public static string GetTTDiscoveryIcon(this CanvasNodeVm n) => GetTTDiscoverySource(n) switch
    {
        "mDNS" => "📡",
        "UDP" => "📻",
        "Pipe" => "🔗",
        "Manual" => "✍",
        _ => "❓",
    };

    public static string GetTTRttLabel(this CanvasNodeVm n)
    {
        var ms = GetTTRttMs(n);
        // Zero is a real measurement and shows as "0ms"; only negatives, including the -1
        // fallback, show "--".
        return ms >= 0 ? $"{ms}ms" : "--";
    }

    public static string GetTTRttColorHex(this CanvasNodeVm n)
    {
        var ms = GetTTRttMs(n);
        // Upper bounds are exclusive: 9 ms is green, 10 and 49 are orange, 50 and above red.
        if (ms < 0) return "#9E9E9E";
        if (ms < 10) return "#4CAF50";
        if (ms < 50) return "#FF9800";
        return "#F44336";
    }

    public static string GetTTTtidShort(this CanvasNodeVm n)
    {
        var t = GetTTTtid(n);
        // Ids shorter than 8 characters are returned whole; longer ones keep the first 8 plus an
        // ellipsis, e.g. "abcdef123456" becomes "abcdef12…".
        return t.Length < 8 ? t : t[..8] + "…";
    }

    public static string GetTTEdgeSummary(this CanvasNodeVm n)
    {
        var count = GetTTEdgePairCount(n);
        // A missing key yields 0, so nodes without edge data show no summary.
        if (count <= 0) return string.Empty;
        var dirs = GetTTEdgeDirections(n);
        // The direction text wins over the count: count 2 with directions "L,R" gives "→L,R", and
        // with no directions gives "→2边".
        return !string.IsNullOrEmpty(dirs) ? $"→{dirs}" : $"→{count}边";
    }

    /// <summary>
    /// The indexer assignment adds the key or overwrites the old value, so repeated calls keep only
    /// the last value.
    /// </summary>
    public static void SetTTTtid(this CanvasNodeVm n, string v) => n.Metadata["tt.ttid"] = v;
    public static void SetTTDisplayName(this CanvasNodeVm n, string v) => n.Metadata["tt.displayName"] = v;
    public static void SetTTNodeState(this CanvasNodeVm n, string v) => n.Metadata["tt.nodeState"] = v;
    public static void SetTTRttMs(this CanvasNodeVm n, int v) => n.Metadata["tt.rttMs"] = v;
    public static void SetTTScreenCount(this CanvasNodeVm n, int v) => n.Metadata["tt.screenCount"] = v;
    public static void SetTTEdgePairCount(this CanvasNodeVm n, int v) => n.Metadata["tt.edgePairCount"] = v;
    public static void SetTTEdgeDirections(this CanvasNodeVm n, string v) => n.Metadata["tt.edgeDirections"] = v;
    public static void SetTTDiscoverySource(this CanvasNodeVm n, string v) => n.Metadata["tt.discoverySource"] = v;
    public static void SetTTCapabilityFlags(this CanvasNodeVm n, string v) => n.Metadata["tt.capabilityFlags"] = v;
    public static void SetTTPeerPort(this CanvasNodeVm n, int v) => n.Metadata["tt.peerPort"] = v;
    public static void SetTTIsAutoTrust(this CanvasNodeVm n, bool v) => n.Metadata["tt.isAutoTrust"] = v;
    public static void SetTTPairedAt(this CanvasNodeVm n, DateTime v) => n.Metadata["tt.pairedAt"] = v;
    public static void SetTTLastSeenAt(this CanvasNodeVm n, DateTime v) => n.Metadata["tt.lastSeenAt"] = v;
    public static void SetTTIpAddress(this CanvasNodeVm n, string v) => n.Metadata["tt.ipAddress"] = v;
}
