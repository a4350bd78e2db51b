namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// 由 <see cref="Security.TrustedNodeMonitor"/> 在撤销清单变化且影响 RevokedSelf 锁定时发布。
/// 订阅方：TrayHealthAggregator（RevokedSelf 是健康系统最关键阻断色）；未来 UI 监控 / 审计面板也订阅。
/// </summary>
/// <param name="Ttid">被撤销的 TTID（变化为"候选自撤销"时填本机 TTID）。</param>
/// <param name="Alias">撤销时记录的设备别名（用于 UI 显示，避免二次查表）。</param>
public sealed record TrustedNodeRevokedEvent(string Ttid, string Alias) : TTNetEvent;
