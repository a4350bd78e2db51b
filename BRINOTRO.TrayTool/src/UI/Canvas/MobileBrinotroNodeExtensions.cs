
/*
 * Extension methods keep a phone node's details in the node's Metadata dictionary under keys that
 * begin with "mobile.", so the node type needs no fields of its own. Each getter returns a fixed
 * default when its key is absent and casts a present value directly. Each setter overwrites its
 * key. The label helpers read through the getters and turn raw values into short display text.
 * Icons and colours come from the platform, bars from the signal, and a relative age from the
 * heartbeat. Getter and setter must use the same key string and value type for a round trip to
 * work.
 */
namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>
/// 手机端 BRINOTRO 节点元数据 extensions。
/// 手机通过 WS 连入本机作为远端节点。
/// </summary>
public static class MobileBrinotroNodeExtensions
{
    /// <summary>
    /// An absent key gives an empty string. A stored value of any other type throws
    /// InvalidCastException at the cast, and the other getters behave the same way.
    /// </summary>
    public static string GetMobileDeviceId(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("mobile.deviceId", out var v) ? (string)v : string.Empty;

    public static string GetMobileDeviceName(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("mobile.deviceName", out var v) ? (string)v : string.Empty;

    /// <summary>
    /// The icon and colour helpers lower-case this value with ToLowerInvariant before matching, so
    /// "Android" and "ANDROID" both count as android. Any other value gets the generic fallback.
    /// </summary>
    public static string GetMobilePlatform(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("mobile.platform", out var v) ? (string)v : string.Empty;

    public static string GetMobileAppVersion(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("mobile.appVersion", out var v) ? (string)v : string.Empty;

    /// <summary>
    /// An absent mode reads as "direct", not empty.
    /// </summary>
    public static string GetMobileConnectMode(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("mobile.connectMode", out var v) ? (string)v : "direct";

    public static string GetMobileNetworkType(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("mobile.networkType", out var v) ? (string)v : string.Empty;

    /// <summary>
    /// -999 is the sentinel for no reading; the signal label treats anything at or below it as
    /// unknown.
    /// </summary>
    public static int GetMobileSignalDbm(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("mobile.signalDbm", out var v) ? (int)v : -999;

    /// <summary>
    /// -1 means no measurement.
    /// </summary>
    public static int GetMobileLatencyMs(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("mobile.latencyMs", out var v) ? (int)v : -1;

    /// <summary>
    /// -1 means unknown battery level, kept apart from an empty battery at 0.
    /// </summary>
    public static int GetMobileBatteryPct(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("mobile.batteryPct", out var v) ? (int)v : -1;

    /// <summary>
    /// The &amp;&amp; short-circuits, so the bool cast runs only when the key exists, and an absent
    /// key reads as not charging.
    /// </summary>
    public static bool GetMobileIsCharging(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("mobile.isCharging", out var v) && (bool)v;

    /// <summary>
    /// An absent count reads 0, unlike latency and battery, which use -1. A node with no count
    /// stored therefore looks the same as one with zero sessions.
    /// </summary>
    public static int GetMobileSessionCount(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("mobile.sessionCount", out var v) ? (int)v : 0;

    public static string GetMobileEndpointUrl(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("mobile.endpointUrl", out var v) ? (string)v : string.Empty;

    /// <summary>
    /// An empty string stands for no recorded error.
    /// </summary>
    public static string GetMobileErrorMessage(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("mobile.errorMessage", out var v) ? (string)v : string.Empty;

    /// <summary>
    /// Taken as UTC by the heartbeat label.
    /// </summary>
    public static DateTime? GetMobileLastHeartbeat(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("mobile.lastHeartbeat", out var v) ? (DateTime?)v : null;

    /// <summary>平台图标键：android / ios / 空。</summary>
    public static string GetMobilePlatformIcon(this CanvasNodeVm n) =>
        n.GetMobilePlatform().ToLowerInvariant() switch
        {
            "android" => "🤖",
            "ios"     => "🍎",
            _         => "📱",
        };

    /// <summary>平台颜色 hex。</summary>
    public static string GetMobilePlatformColorHex(this CanvasNodeVm n) =>
        n.GetMobilePlatform().ToLowerInvariant() switch
        {
            "android" => "#3DDC84",
            "ios"     => "#A2AAAD",
            _         => "#4A90D9",
        };

    /// <summary>信号强度人类可读标签（"▂▄▆█"）。</summary>
    public static string GetMobileSignalLabel(this CanvasNodeVm n)
    {
        int dbm = n.GetMobileSignalDbm();
        // Thresholds are checked from strongest down, so the first match wins: -60 dBm gives three
        // bars, and -80 dBm gives one.
        if (dbm <= -999) return "–";
        if (dbm >= -50)  return "▂▄▆█";
        if (dbm >= -65)  return "▂▄▆_";
        if (dbm >= -75)  return "▂▄__";
        // Everything between the sentinel and -75 dBm falls through to one bar, so -200 dBm also
        // shows "▂___".
        return "▂___";
    }

    /// <summary>"最后心跳" 距今名称。</summary>
    public static string GetMobileLastHeartbeatLabel(this CanvasNodeVm n)
    {
        var ts = n.GetMobileLastHeartbeat();
        if (ts == null) return "从未";
        // The stored value is subtracted from UtcNow, so a local-time value would be off by the
        // UTC offset. A future timestamp gives a negative difference, which falls under 5 seconds
        // and reads "刚刚".
        var diff = DateTime.UtcNow - ts.Value;
        if (diff.TotalSeconds < 5)   return "刚刚";
        // Truncated seconds: 59.9 seconds shows "59s前".
        if (diff.TotalSeconds < 60)  return $"{(int)diff.TotalSeconds}s前";
        // Minutes are truncated: 125 seconds is 2.08 minutes and shows "2m前", and 59 min 59 s
        // shows "59m前".
        if (diff.TotalMinutes < 60)  return $"{(int)diff.TotalMinutes}m前";
        // From one hour on, only local HH:mm is shown, with no date.
        return ts.Value.ToLocalTime().ToString("HH:mm");
    }

    // ── Setter helpers ───────────────────────────────

    public static void SetMobileDeviceId(this CanvasNodeVm n, string v)     => n.Metadata["mobile.deviceId"]    = v;
    /// <summary>
    /// Each setter replaces any earlier value under its key. The parameter type fixes the boxed
    /// type that the matching getter casts back.
    /// </summary>
    public static void SetMobileDeviceName(this CanvasNodeVm n, string v)   => n.Metadata["mobile.deviceName"]  = v;
    public static void SetMobilePlatform(this CanvasNodeVm n, string v)     => n.Metadata["mobile.platform"]    = v;
    public static void SetMobileAppVersion(this CanvasNodeVm n, string v)   => n.Metadata["mobile.appVersion"]  = v;
    public static void SetMobileConnectMode(this CanvasNodeVm n, string v)  => n.Metadata["mobile.connectMode"] = v;
    public static void SetMobileNetworkType(this CanvasNodeVm n, string v)  => n.Metadata["mobile.networkType"] = v;
    /// <summary>
    /// Storing -999 or lower makes the signal label show the same dash as an absent reading.
    /// </summary>
    public static void SetMobileSignalDbm(this CanvasNodeVm n, int v)       => n.Metadata["mobile.signalDbm"]   = v;
    public static void SetMobileLatencyMs(this CanvasNodeVm n, int v)       => n.Metadata["mobile.latencyMs"]   = v;
    /// <summary>
    /// Storing -1 reads back the same as an absent key, that is, an unknown battery level.
    /// </summary>
    public static void SetMobileBatteryPct(this CanvasNodeVm n, int v)      => n.Metadata["mobile.batteryPct"]  = v;
    public static void SetMobileIsCharging(this CanvasNodeVm n, bool v)     => n.Metadata["mobile.isCharging"]  = v;
    public static void SetMobileSessionCount(this CanvasNodeVm n, int v)    => n.Metadata["mobile.sessionCount"] = v;
    public static void SetMobileEndpointUrl(this CanvasNodeVm n, string v)  => n.Metadata["mobile.endpointUrl"] = v;
    public static void SetMobileErrorMessage(this CanvasNodeVm n, string v) => n.Metadata["mobile.errorMessage"] = v;
    /// <summary>
    /// The heartbeat label treats this value as UTC, so it should come from a UTC clock such as
    /// DateTime.UtcNow.
    /// </summary>
    public static void SetMobileLastHeartbeat(this CanvasNodeVm n, DateTime v) => n.Metadata["mobile.lastHeartbeat"] = v;
}
