using System;

namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>收到配对请求事件</summary>
/// <param name="Ttid">对端 TTID</param>
/// <param name="DisplayName">对端显示名</param>
/// <param name="IsAutoTrust">是否为自动信任</param>
/// <param name="ExpiresAt">配对过期时间</param>
public sealed record PairingRequestedEvent(string Ttid, string DisplayName, bool IsAutoTrust, DateTime ExpiresAt) : TTNetEvent;

/// <summary>配对完成事件</summary>
/// <param name="Ttid">对端 TTID</param>
/// <param name="DisplayName">对端显示名</param>
/// <param name="IsAutoTrust">是否为自动信任</param>
public sealed record PairingCompletedEvent(string Ttid, string DisplayName, bool IsAutoTrust) : TTNetEvent;
