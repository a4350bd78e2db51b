namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>v2.1.5：对端备注更改事件</summary>
public sealed record TrustedNodeAliasChangedEvent(
    string Ttid,
    string OldAlias,
    string NewAlias)
    : TTNetEvent;
