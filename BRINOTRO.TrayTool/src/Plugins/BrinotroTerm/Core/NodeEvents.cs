/*
 * Defines read-only event payloads for terminal nodes. One carries a chunk of output text with its
 * node id and whether it came from the error stream. The other carries a node's new TerminalState
 * with optional detail text.
 */
namespace BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core;

using BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core.Terminal;

/// <summary>节点输出事件载荷。</summary>
public sealed class NodeOutputEventArgs : EventArgs
{
    /// <summary>构造事件载荷。</summary>
    public NodeOutputEventArgs(string nodeId, string text, bool isError)
    {
        // Arguments are stored exactly as given, with no null or empty checks.
        this.NodeId = nodeId;
        this.Text = text;
        this.IsError = isError;
    }

    /// <summary>来源节点。</summary>
    public string NodeId { get; }

    /// <summary>文本。</summary>
    public string Text { get; }

    /// <summary>是否来自错误流。</summary>
    public bool IsError { get; }
}

/// <summary>节点状态事件载荷。</summary>
public sealed class NodeStateEventArgs : EventArgs
{
    /// <summary>构造事件载荷。</summary>
    public NodeStateEventArgs(string nodeId, TerminalState state, string? detail)
    {
        // Detail may be null; nodeId is stored without any check.
        this.NodeId = nodeId;
        this.State = state;
        this.Detail = detail;
    }

    /// <summary>节点标识。</summary>
    public string NodeId { get; }

    /// <summary>新状态。</summary>
    public TerminalState State { get; }

    /// <summary>详情文本。</summary>
    public string? Detail { get; }
}
