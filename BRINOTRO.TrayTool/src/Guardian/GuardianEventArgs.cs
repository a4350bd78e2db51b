/*
 * Holds a guardian event's type and retry attempt count as read-only properties, which the
 * constructor sets once and never changes.
 */
using System;

namespace BRINOTRO.TrayTool.Guardian;

/// <summary>
/// GuardianMonitor 对外发出的事件参数
/// </summary>
public sealed class GuardianEventArgs : EventArgs
{
    /// <summary>事件类型</summary>
    public GuardianEventType Type { get; }

    /// <summary>当前重试次数</summary>
    public int Attempt { get; }

    public GuardianEventArgs(GuardianEventType type, int attempt)
    {
        Type = type;
        Attempt = attempt;
    }
}
