using System.Net.NetworkInformation;
using System.Text.Json;

namespace BRINOTRO.TrayTool.Gateway;

/// <summary>WebSocket 探针结果——非 OC 端口/WebChat 握手成功/超时 三种终态。</summary>
internal readonly record struct WsProbeResult(WsProbeStatus Status, bool SupportsDeviceId)
{
    /// <summary>
    /// NotOcPort and Timeout always report SupportsDeviceId as false; only a successful WebChat
    /// handshake carries a real device-id capability flag.
    /// </summary>
    public static WsProbeResult NotOcPort => new(WsProbeStatus.NotOcPort, SupportsDeviceId: false);
    public static WsProbeResult WebchatOk(bool supportsDeviceId) => new(WsProbeStatus.WebchatOk, supportsDeviceId);
    /// <summary>
    /// Timeout is kept apart from NotOcPort, so a slow port is not taken as a non-OpenClaw port.
    /// </summary>
    public static WsProbeResult Timeout => new(WsProbeStatus.Timeout, SupportsDeviceId: false);
}

// OpenClawProbeResult: the copy built is the one in GatewayIntegrationService.cs (with BaseUrl, which its callers use).
