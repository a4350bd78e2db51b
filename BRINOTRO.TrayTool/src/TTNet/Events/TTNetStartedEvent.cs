namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>TTNet 服务启动成功事件</summary>
/// <param name="LocalTtid">本机 TTID</param>
/// <param name="ListenPort">监听端口</param>
public sealed record TTNetStartedEvent(string LocalTtid, int ListenPort) : TTNetEvent;

/// <summary>TTNet 服务停止事件</summary>
/// <param name="Reason">停止原因（可为 null）</param>
public sealed record TTNetStoppedEvent(string? Reason = null) : TTNetEvent;
