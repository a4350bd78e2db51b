using System;
using System.Collections.Generic;

namespace BRINOTRO.TrayTool.SpryClaw.Orchestration;

/// <summary>
/// SpryClaw 事件基类。
/// 使用 record 类型实现不可变事件对象，强类型推断。
/// </summary>
public abstract record SpryEvent
{
    /// <summary>事件唯一标识</summary>
    public string EventId { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>事件时间戳</summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;

    /// <summary>事件来源（组件名称）</summary>
    public string Source { get; init; } = "SpryClaw";
}

#region 事件类型定义

/// <summary>Transport 状态变更事件</summary>
public sealed record TransportStateEvent(
    Transport.TransportState OldState,
    Transport.TransportState NewState) : SpryEvent;

/// <summary>会话创建事件</summary>
public sealed record SessionCreatedEvent(
    string SessionKey,
    string ChannelId) : SpryEvent;

/// <summary>消息发送事件</summary>
public sealed record MessageSentEvent(
    string SessionKey,
    string MessageId,
    bool Success) : SpryEvent;

/// <summary>Skill 进度更新事件</summary>
public sealed record SkillProgressEvent(
    string SessionKey,
    string SkillName,
    int Step,
    int TotalSteps,
    string StepDescription) : SpryEvent;

/// <summary>Skill 执行完成事件</summary>
public sealed record SkillCompletedEvent(
    string SessionKey,
    string SkillName,
    bool Success,
    string? ResultSummary,
    string? ErrorMessage) : SpryEvent;

/// <summary>渠道状态刷新事件</summary>
public sealed record ChannelStatusRefreshedEvent(
    IReadOnlyList<Protocol.OcChannelGroupSnapshot> Groups,
    int TotalAccounts,
    int ConnectedAccounts) : SpryEvent;

/// <summary>会话历史加载事件</summary>
public sealed record SessionHistoryLoadedEvent(
    string SessionKey,
    int MessageCount,
    bool IsFromCache) : SpryEvent;

#endregion
