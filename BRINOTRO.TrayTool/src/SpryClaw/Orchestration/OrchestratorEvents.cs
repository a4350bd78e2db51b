using System.ComponentModel;
using System.Runtime.CompilerServices;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;

namespace BRINOTRO.TrayTool.SpryClaw.Orchestration;

/// <summary>
/// Agent 运行中阶段事件（思考/调用工具/空闲）。
/// </summary>
public sealed record AgentPhaseEvent(
    string SessionKey,
    string RunId,
    string Phase,
    long? StartedAt) : SpryEvent;

/// <summary>
/// 请求 RPA 操作确认事件。
/// </summary>
public sealed record RpaConfirmRequestedEvent(
    string SessionKey,
    string OperationTitle,
    string Description,
    int TimeoutSeconds) : SpryEvent;

/// <summary>
/// RPA 操作完成事件。
/// </summary>
public sealed record RpaCompletedEvent(
    string SessionKey,
    string Action,
    bool Success,
    string? Summary,
    string? ErrorMessage) : SpryEvent;

/// <summary>
/// 语音播放完成事件。
/// </summary>
public sealed record TtsCompletedEvent(
    string SessionKey,
    string Text,
    bool Success,
    string EngineName) : SpryEvent;

/// <summary>
/// 网页捕获完成事件。
/// </summary>
public sealed record WebCaptureCompletedEvent(
    string SessionKey,
    string Url,
    bool Success,
    string? ErrorMessage) : SpryEvent;

/// <summary>
/// OC 实例连接状态变更事件。
/// </summary>
public sealed record OcInstanceStatusChangedEvent(
    string InstanceId,
    string InstanceLabel,
    OcConnectionStatus Status,
    string? ErrorMessage) : SpryEvent;

/// <summary>
/// 画布搜索执行事件。
/// </summary>
public sealed record CanvasSearchExecutedEvent(
    string Query,
    int ResultCount,
    bool NavigatedToNode) : SpryEvent;
