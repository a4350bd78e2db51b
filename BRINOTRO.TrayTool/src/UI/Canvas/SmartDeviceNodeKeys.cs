/*
 * Defines one shared string key per smart-device metadata entry, each under the "hw." prefix,
 * which keeps them apart from the "tt." keys used for remote nodes.
 */
namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>
/// Stable metadata key constants for smart hardware transmission nodes.
/// </summary>
internal static class SmartDeviceNodeKeys
{
    /// <summary>
    /// Each value is a compile-time constant, so it can also serve as a switch case label.
    /// </summary>
    internal const string DeviceId = "hw.deviceId";
    internal const string DeviceName = "hw.deviceName";
    internal const string HwPlatform = "hw.platform";
    internal const string FirmwareVersion = "hw.firmwareVersion";

    internal const string Protocol = "hw.protocol";
    internal const string BrokerUrl = "hw.brokerUrl";
    internal const string TopicPrefix = "hw.topicPrefix";

    internal const string LatencyMs = "hw.latencyMs";

    internal const string SensorTypes = "hw.sensorTypes";
    internal const string SensorSnapshot = "hw.sensorSnapshot";

    internal const string PowerMode = "hw.powerMode";
    internal const string BatteryPct = "hw.batteryPct";

    internal const string GroupTag = "hw.groupTag";
    internal const string LastReportAt = "hw.lastReportAt";
    internal const string ErrorMessage = "hw.errorMessage";
}
