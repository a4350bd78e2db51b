using System.Collections.Generic;

namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// 参数同步接收事件
/// </summary>
public sealed record ParamSyncReceivedEvent(
    string SrcTtid,
    string SyncMode,
    IReadOnlyDictionary<string, object?> Params,
    long TimestampMs) : TTNetEvent;
