namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// 天堂网络事件基类。所有事件均为不可变 record。
/// </summary>
public abstract record TTNetEvent;
