namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// Fired when a path switch decision is made (either WiFi→4G or 4G→WiFi).
/// </summary>
/// <param name="Ttid">TTID of the interrupted transfer.</param>
/// <param name="OldPath">Previous path: "wifi" or "4g".</param>
/// <param name="NewPath">New path: "wifi" or "4g".</param>
/// <param name="Reason">Why the switch occurred.</param>
/// <param name="NewRttMs">RTT of the new path in ms.</param>
public sealed record PathSwitchedEvent(
    string Ttid,
    string OldPath,
    string NewPath,
    PathSwitchReason Reason,
    long NewRttMs)
    : TTNetEvent;

/// <summary>
/// Fired when path quality degrades significantly but no full switch was performed.
/// </summary>
/// <param name="Ttid">TTID.</param>
/// <param name="CurrentRttMs">Current RTT.</param>
/// <param name="PacketLossRate">Packet loss rate (0.0–1.0).</param>
/// <param name="Action">Action taken: "switched", "cohort-notified", "warned".</param>
public sealed record PathQualityDegradedEvent(
    string Ttid,
    long CurrentRttMs,
    double PacketLossRate,
    string Action)
    : TTNetEvent;
