using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>画布节点类型。</summary>
public enum CanvasNodeType { ChannelAccount, Session, Router, Capability, OcInstance, RemoteOcInstance, BridgeRule, RemoteTTNode, MobileBrinotro, SmartDevice }

/// <summary>画布节点状态。</summary>
public enum CanvasNodeState { Disconnected, Connecting, Connected, ActiveSession, Streaming, Error, AuthFailed, SshFailed }

/// <summary>画布分阶段加载的阶段。</summary>
public enum CanvasLoadPhase { NotStarted, Skeleton, FastPathRendering, Fetching, RefreshingLive, Ready, FullyReady, Degraded }

/// <summary>远端 OC 节点的连接阶段。</summary>
public enum RemoteOcPhase { Idle, Probing, SshHandshake, SshForwarding, WsConnecting, Connected, Degraded, RetryBackoff }

/// <summary>能力节点类型。</summary>
public enum CapabilityNodeType { Ai, Rpa, Voice, Web }

/// <summary>画布连线类型：归属、数据流、条件路由。</summary>
public enum EdgeType { BelongsTo, DataFlow, Route }

/// <summary>组合条件的逻辑运算。</summary>
public enum RouteConditionOperator { Or, And }

/// <summary>路由日志面板的过滤方式。</summary>
public enum LogFilterMode { All, PassOnly, FailOnly }

/// <summary>连通性探测单阶段结果。</summary>
public enum ProbePhaseStatus { Pass, Warning, Fail, Skipped }

/// <summary>画布撤销/重做的一步操作。</summary>
public interface ICanvasOperation
{
    void Do();
    void Undo();
}

/// <summary>画布上的一个节点（渠道账号、会话、路由、OC 实例、能力…）；类型专属数据放在 Metadata。</summary>
public sealed class CanvasNodeVm
{
    public string NodeId { get; set; } = string.Empty;
    public CanvasNodeType NodeType { get; set; }
    public string ChannelType { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? AgentId { get; set; }
    public CanvasNodeState State { get; set; }
    public bool HasSession { get; set; }
    public bool IsStreaming { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime? LastActivityAt { get; set; }
    public int SessionMessageCount { get; set; }
    public double PositionX { get; set; }
    public double PositionY { get; set; }
    public string RouterLabel { get; set; } = string.Empty;
    public int RouterPortCount { get; set; }
    public List<string> RouterPortLabels { get; set; } = new();
    public ConcurrentDictionary<string, object> Metadata { get; set; } = new();
}

/// <summary>画布连线；Route 连线可带条件。</summary>
public sealed class OcCanvasEdge
{
    public string EdgeId { get; set; } = Guid.NewGuid().ToString("N");
    public EdgeType EdgeType { get; set; }
    public string SourceNodeId { get; set; } = string.Empty;
    public string TargetNodeId { get; set; } = string.Empty;
    public RouteConditionSpec? Condition { get; set; }
    /// <summary>运行时：数据正在流过（不持久化）。</summary>
    [JsonIgnore] public bool IsActive { get; set; }
    /// <summary>运行时：连通性探测已验证（不持久化）。</summary>
    [JsonIgnore] public bool IsVerified { get; set; }
}

/// <summary>路由条件：Type = always / keyword / keyword_regex / sender / channel_type；Composite 非空时按 Operator 组合。</summary>
public sealed class RouteConditionSpec
{
    public string Type { get; set; } = "always";
    public string? Value { get; set; }
    public int Priority { get; set; } = 100;
    public RouteConditionOperator Operator { get; set; }
    public List<RouteConditionSpec>? Composite { get; set; }
}

/// <summary>节点在画布上的位置。</summary>
public sealed class CanvasNodeLayout
{
    public double X { get; set; }
    public double Y { get; set; }
}

/// <summary>v1 布局文件：视口与节点位置。</summary>
public sealed class CanvasLayoutData
{
    public double TranslateX { get; set; }
    public double TranslateY { get; set; }
    public double Scale { get; set; } = 1.0;
    public Dictionary<string, CanvasNodeLayout> Nodes { get; set; } = new();
}

/// <summary>画布文档（schema 2）：视口、节点位置与连线。</summary>
public sealed class OcCanvasDocument
{
    public int SchemaVersion { get; set; } = 2;
    public double TranslateX { get; set; }
    public double TranslateY { get; set; }
    public double Scale { get; set; } = 1.0;
    public Dictionary<string, CanvasNodeLayout> Nodes { get; set; } = new();
    public List<OcCanvasEdge> Edges { get; set; } = new();
}
