namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// TT-Net 健康度计算完成事件。
/// 托盘聚合层订阅，综合天气/主动重连/权限等计算精细颜色。
/// </summary>
/// <param name="HealthScore">质量分数 0-100</param>
/// <param name="HealthLabel">"良好" | "一般" | "偏弱" | "离线"</param>
/// <param name="OnlinePeers">在线节点数</param>
/// <param name="TotalPeers">总已知节点数</param>
/// <param name="AvgRttMs">平均 RTT（无数据为 -1）</param>
public sealed record TTNetHealthUpdatedEvent(
    double HealthScore,
    string HealthLabel,
    int OnlinePeers,
    int TotalPeers,
    int AvgRttMs) : TTNetEvent;
