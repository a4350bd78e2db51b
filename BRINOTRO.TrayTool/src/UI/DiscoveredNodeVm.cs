namespace BRINOTRO.TrayTool.UI;

/// <summary>TT 配对窗口的一张节点卡：来源为 Registry / Manual / Canvas / Incoming；RttMs ≤ 0 表示未测。</summary>
internal sealed class DiscoveredNodeVm
{
    public string Ttid { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string IpAddress { get; init; } = string.Empty;
    public int Port { get; init; }
    public string Source { get; init; } = string.Empty;
    public bool IsPaired { get; init; }
    public int RttMs { get; init; }
}
