
/*
 * Stores hardware-device fields on a canvas node in its Metadata under "hw."-prefixed keys,
 * returns a default for each field whose key is absent, and derives display values from them. The
 * platform and protocol strings drive an icon and a hex colour through case-insensitive lookups.
 * The last-report time becomes a short relative label, and the comma-separated sensor list becomes
 * at most three badges. Getters cast the stored object directly, so values must be written with
 * the type the matching setter uses.
 */
namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>
/// 硬件智能设备节点元数据 extensions。
/// </summary>
public static class SmartDeviceNodeExtensions
{
    public static string GetHwDeviceId(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("hw.deviceId", out var v) ? (string)v : string.Empty;

    public static string GetHwDeviceName(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("hw.deviceName", out var v) ? (string)v : string.Empty;

    public static string GetHwPlatform(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("hw.platform", out var v) ? (string)v : string.Empty;

    public static string GetHwFirmwareVersion(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("hw.firmwareVersion", out var v) ? (string)v : string.Empty;

    /// <summary>
    /// An unset protocol reads as mqtt rather than empty, so GetHwProtocolColorHex gives such a
    /// node the mqtt colour, not the fallback.
    /// </summary>
    public static string GetHwProtocol(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("hw.protocol", out var v) ? (string)v : "mqtt";

    public static string GetHwBrokerUrl(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("hw.brokerUrl", out var v) ? (string)v : string.Empty;

    public static string GetHwTopicPrefix(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("hw.topicPrefix", out var v) ? (string)v : string.Empty;

    /// <summary>
    /// -1 marks an absent measurement, separating it from a stored 0.
    /// </summary>
    public static int GetHwLatencyMs(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("hw.latencyMs", out var v) ? (int)v : -1;

    /// <summary>
    /// Kept as one comma-separated string; GetHwSensorBadges splits it for display.
    /// </summary>
    public static string GetHwSensorTypes(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("hw.sensorTypes", out var v) ? (string)v : string.Empty;

    public static string GetHwSensorSnapshot(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("hw.sensorSnapshot", out var v) ? (string)v : string.Empty;

    public static string GetHwPowerMode(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("hw.powerMode", out var v) ? (string)v : string.Empty;

    /// <summary>
    /// -1 is returned when no battery level was stored, so callers can tell it apart from a stored
    /// level of 0.
    /// </summary>
    public static int GetHwBatteryPct(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("hw.batteryPct", out var v) ? (int)v : -1;

    public static string GetHwGroupTag(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("hw.groupTag", out var v) ? (string)v : string.Empty;

    public static string GetHwErrorMessage(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("hw.errorMessage", out var v) ? (string)v : string.Empty;

    public static DateTime? GetHwLastReportAt(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("hw.lastReportAt", out var v) ? (DateTime?)v : null;

    // ── Setter helpers ───────────────────────────────

    public static void SetHwDeviceId(this CanvasNodeVm n, string v)         => n.Metadata["hw.deviceId"]       = v;
    public static void SetHwDeviceName(this CanvasNodeVm n, string v)       => n.Metadata["hw.deviceName"]     = v;
    public static void SetHwPlatform(this CanvasNodeVm n, string v)         => n.Metadata["hw.platform"]       = v;
    public static void SetHwFirmwareVersion(this CanvasNodeVm n, string v)  => n.Metadata["hw.firmwareVersion"] = v;
    public static void SetHwProtocol(this CanvasNodeVm n, string v)         => n.Metadata["hw.protocol"]       = v;
    public static void SetHwBrokerUrl(this CanvasNodeVm n, string v)        => n.Metadata["hw.brokerUrl"]      = v;
    public static void SetHwTopicPrefix(this CanvasNodeVm n, string v)      => n.Metadata["hw.topicPrefix"]    = v;
    public static void SetHwLatencyMs(this CanvasNodeVm n, int v)           => n.Metadata["hw.latencyMs"]      = v;
    public static void SetHwSensorTypes(this CanvasNodeVm n, string v)      => n.Metadata["hw.sensorTypes"]    = v;
    public static void SetHwSensorSnapshot(this CanvasNodeVm n, string v)   => n.Metadata["hw.sensorSnapshot"] = v;
    public static void SetHwPowerMode(this CanvasNodeVm n, string v)        => n.Metadata["hw.powerMode"]      = v;
    public static void SetHwBatteryPct(this CanvasNodeVm n, int v)          => n.Metadata["hw.batteryPct"]     = v;
    public static void SetHwGroupTag(this CanvasNodeVm n, string v)         => n.Metadata["hw.groupTag"]       = v;
    public static void SetHwErrorMessage(this CanvasNodeVm n, string v)     => n.Metadata["hw.errorMessage"]   = v;
    public static void SetHwLastReportAt(this CanvasNodeVm n, DateTime v)   => n.Metadata["hw.lastReportAt"]   = v;

    /// <summary>平台图标 emoji：esp32 → ⚡, rpi → 🍓, arduino → 🔵。</summary>
    public static string GetHwPlatformIcon(this CanvasNodeVm n) =>
        n.GetHwPlatform().ToLowerInvariant() switch
        {
            "esp32"   => "⚡",
            "rpi"     => "🍓",
            "arduino" => "🔵",
            "ble"     => "🔷",
            "zigbee"  => "🔶",
            _         => "🔧",
        };

    /// <summary>协议颜色 hex。</summary>
    public static string GetHwProtocolColorHex(this CanvasNodeVm n) =>
        n.GetHwProtocol().ToLowerInvariant() switch
        {
            "mqtt"  => "#FF6B35",
            "coap"  => "#7B68EE",
            "ws"    => "#00BCD4",
            "ble"   => "#2196F3",
            "zigbee"=> "#FF9800",
            _       => "#4CAF50",
        };

    /// <summary>"上次上报" 距今名称。</summary>
    public static string GetHwLastReportLabel(this CanvasNodeVm n)
    {
        var ts = n.GetHwLastReportAt();
        if (ts == null) return "从未";
        // Compared with UtcNow, so the stored time is expected in UTC; a future time yields a
        // negative gap and reads as 刚刚.
        var diff = DateTime.UtcNow - ts.Value;
        if (diff.TotalSeconds < 5)   return "刚刚";
        if (diff.TotalSeconds < 60)  return $"{(int)diff.TotalSeconds}s前";
        // Example: 42 seconds ago gives 42s前, 5.5 minutes gives 5m前 after truncation, and an hour
        // or more switches to the local clock time.
        if (diff.TotalMinutes < 60)  return $"{(int)diff.TotalMinutes}m前";
        return ts.Value.ToLocalTime().ToString("HH:mm");
    }

    /// <summary>传感器列表 Badge 数组（最多 3 项）。</summary>
    public static IReadOnlyList<string> GetHwSensorBadges(this CanvasNodeVm n)
    {
        var raw = n.GetHwSensorTypes();
        // Null or empty input returns a shared empty array instead of splitting.
        if (string.IsNullOrEmpty(raw)) return Array.Empty<string>();
        // RemoveEmptyEntries drops gaps from doubled or trailing commas, but entries are not
        // trimmed, so spaces after commas stay in the badge text.
        var parts = raw.Split(',', StringSplitOptions.RemoveEmptyEntries);
        // Example: temp,hum,,co2,light splits into four parts and the range copy keeps temp, hum
        // and co2; three or fewer parts are returned as the split array itself.
        return parts.Length <= 3 ? parts : parts[..3];
    }
}
