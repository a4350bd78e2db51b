using System;

namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// Unity IPC 重连成功事件
/// </summary>
public sealed record UnityIpcReconnectedEvent(
    DateTime ReconnectedAtUtc) : TTNetEvent;
