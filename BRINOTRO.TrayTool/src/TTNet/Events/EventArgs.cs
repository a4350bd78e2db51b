using System.Collections.Generic;

namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>ParamSync の全量送信要求を受けた時。</summary>
public sealed record ParamSyncFullRequestedEvent(string SrcTtid, string Reason) : TTNetEvent;

/// <summary>ParamSync の全量送信を受信した時。</summary>
public sealed record ParamSyncFullReceivedEvent(
    string SrcTtid,
    IReadOnlyDictionary<string, object?> Params,
    long Version,
    long TimestampMs) : TTNetEvent;

/// <summary>他プロセスから送られてきたステータス更新を受けた時。</summary>
public sealed record RemoteRoleStateUpdatedEvent(
    string SrcTtid,
    CharacterRoleState RoleState) : TTNetEvent;

/// <summary>ローカルで稼働中の instance を検出した時。</summary>
public sealed record LocalInstanceDiscoveredEvent(
    string LocalTtid,
    int ProcessId,
    int ListenPort,
    bool IAmPrimary) : TTNetEvent;

/// <summary>シーンプリセットがトリガされた時。</summary>
public sealed record ScenePresetTriggeredEvent(
    string PresetId,
    string PresetName,
    string Source) : TTNetEvent;

/// <summary>instance 間の社会的インタラクションを受信した時。</summary>
public sealed record SocialInteractionEvent(
    string SrcTtid,
    string DstTtid,
    string InteractionType,
    string? ExtraData = null) : TTNetEvent;

/// <summary>他インスタンスの位置が到着した時。</summary>
public sealed record PositionSyncedEvent(
    string SrcTtid,
    float NormX,
    float NormY) : TTNetEvent;
