/*
 * Holds one LAN peer's reachability test outcome, with every value set once at construction
 * through init-only properties. It groups the TCP, UDP round-trip, cohort and WebSocket session
 * results alongside an error detail and the test time.
 */
namespace BRINOTRO.TrayTool.TTNet.Discovery;

/// <summary>
/// LAN 对端可达性诊断测试结果。
/// TCP SignalHub → UDP 广播 RTT → AssemblyCohort 心跳 → SessionHub WS 会话。
/// </summary>
public sealed class LanPeerTestResult
{
	public string PeerTtid { get; init; } = string.Empty;
	public string PeerName { get; init; } = string.Empty;
	public string IpAddress { get; init; } = string.Empty;
	public int Port { get; init; }

	// ── TCP SignalHub ──────────────────────────────────────────────────
	public bool TcpReachable { get; init; }

	// ── UDP 广播 RTT ───────────────────────────────────────────────────
	public bool UdpReachable { get; init; }
	/// <summary>
	/// The round-trip fields default to -1 rather than 0, so an unset value can be told apart from
	/// a real 0 ms reading.
	/// </summary>
	public int RttMinMs { get; init; } = -1;
	public int RttAvgMs { get; init; } = -1;
	public int RttMaxMs { get; init; } = -1;

	// ── AssemblyCohort ────────────────────────────────────────────────
	public string CohortStateLabel { get; init; } = "—";
	public bool IsCohortMember { get; init; }
	public bool IsCohortLeader { get; init; }

	// ── SessionHub WebSocket ──────────────────────────────────────────
	public bool SessionConnected { get; init; }
	/// <summary>
	/// Also defaults to -1 when not set.
	/// </summary>
	public int SessionRttMs { get; init; } = -1;

	// ── 元数据 ────────────────────────────────────────────────────────
	public string? ErrorDetail { get; init; }
	public DateTimeOffset TestedAt { get; init; }
}
