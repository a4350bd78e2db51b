using BRINOTRO.TrayTool.SpryClaw.MultiOc;

namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>
/// 本地 OC 实例节点元数据 extensions（oc. 前缀）。
/// </summary>
public static class OcInstanceNodeExtensions
{
    public static string GetOcInstanceId(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("oc.instanceId", out var v) ? (string)v : string.Empty;

    public static bool GetOcIsSkeleton(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("oc.isSkeleton", out var v) && (bool)v;

    public static void SetOcInstanceId(this CanvasNodeVm n, string v)                  => n.Metadata["oc.instanceId"]     = v;
    public static void SetOcWsUrl(this CanvasNodeVm n, string v)                       => n.Metadata["oc.wsUrl"]          = v;
    public static void SetOcColorTag(this CanvasNodeVm n, string v)                    => n.Metadata["oc.colorTag"]       = v;
    public static void SetOcConnectionMode(this CanvasNodeVm n, OcConnectionMode v)    => n.Metadata["oc.connectionMode"] = v;
    public static void SetOcStatus(this CanvasNodeVm n, OcConnectionStatus v)          => n.Metadata["oc.status"]         = v;
    public static void SetOcIsPrimary(this CanvasNodeVm n, bool v)                     => n.Metadata["oc.isPrimary"]      = v;
    public static void SetOcIsSkeleton(this CanvasNodeVm n, bool v)                    => n.Metadata["oc.isSkeleton"]     = v;
    public static void SetOcIsDegraded(this CanvasNodeVm n, bool v)                    => n.Metadata["oc.isDegraded"]     = v;
    public static void SetOcChannelCount(this CanvasNodeVm n, int v)                   => n.Metadata["oc.channelCount"]   = v;
    public static void SetOcLastSeen(this CanvasNodeVm n, DateTime? v)                 => n.Metadata["oc.lastSeen"]       = v!;
}
