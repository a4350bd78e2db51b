using System.Collections.Generic;
using BRINOTRO.TrayTool.TTNet.Pro.Authority;
using BRINOTRO.TrayTool.TTNet.Pro.Co;

namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>本机 Advisor-Agent 检测到同 Cohort 对端（双向切片同时存在）。</summary>
public sealed record CohortBidirectionalLinkEvent(string Ttid, string DisplayName) : TTNetEvent;

/// <summary>Keep-alive 超时，成员被标记 Degraded（仍在 Cohort 但不再发心跳）。</summary>
public sealed record CohortMemberDegradedEvent(
    string Ttid,
    string DisplayName,
    int IdleSeconds,
    int RemainingActiveMembers) : TTNetEvent;

/// <summary>Cohort 心跳 / 状态广播统计快照（供诊断 UI 使用）。</summary>
public sealed record CohortSyncStatsEvent(
    long BroadcastSent,
    long BroadcastReceived,
    long ConflictsResolved,
    int CurrentIntervalMs,
    long LastBroadcastAtMs) : TTNetEvent;

/// <summary>成员心跳事件。</summary>
public sealed record CohortKeepAliveEvent(string SrcTtid, int ActivePeerCount) : TTNetEvent;

/// <summary>收到对端 CohortStateDelta —— Presence/Share 状态增量或身份心跳。</summary>
public sealed record CohortStateDeltaReceivedEvent(
    string SrcTtid,
    string CohortId,
    long SeqNo,
    long TimestampMs,
    bool IsKeepAlive,
    IReadOnlyList<CohortStateDeltaItem> Deltas,
    IReadOnlyList<CohortGossipMemberHint> GossipMembers,
    AuthorityToken? Authority = null) : TTNetEvent;

/// <summary>权威成员变更（来自本机或远端）。</summary>
public sealed record AuthorityClaimedEvent(
    string AuthorityTtid,
    long Epoch,
    AuthReason Reason,
    string Hint,
    bool IsLocal) : TTNetEvent;
