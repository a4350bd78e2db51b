/*
 * Event record carrying a versioned, timestamped parameter delta from a source TTID; delta values
 * may be null.
 */
namespace BRINOTRO.TrayTool.TTNet.Events;

public sealed record ParamSyncDeltaReceivedEvent(
    string SrcTtid,
    string SyncMode,
    IReadOnlyDictionary<string, object?> Delta,
    long Version,
    long TimestampMs) : TTNetEvent;
