using System;

namespace BRINOTRO.TrayTool.TTNet.Plus.Relay
{
    /// <summary>
    /// TTNet L1 · 会话快照（Immutable）。
    /// 用途：会话的状态摘要，供 UI / /relay CLI 展示。
    /// </summary>
    public sealed class RelaySessionSnapshot
    {
        /// <summary>会话 ID。</summary>
        public string SessionId { get; init; } = string.Empty;

        /// <summary>发起端 TTID。</summary>
        public string InitiatorTtid { get; init; } = string.Empty;

        /// <summary>目标端 TTID。</summary>
        public string TargetTtid { get; init; } = string.Empty;

        /// <summary>会话当前状态。</summary>
        public RelaySessionState State { get; init; }

        /// <summary>会话建立时间。</summary>
        public DateTime EstablishedAt { get; init; }

        /// <summary>已转发字节数。</summary>
        public long BytesForwarded { get; init; }
    }
}
