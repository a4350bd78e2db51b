using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.TTNet.Config;

/// <summary>
/// 发现层配置（Discovery Layer）。
/// 对应 v2.1.x 的 DiscoveryConfig + 补充 ManualPeer 探测配置。
/// </summary>
public sealed class TTNetDiscoveryConfig
{
    /// <summary>UDP 广播端口（默认 57890）</summary>
    [JsonPropertyName("beaconPort")]
    public int BeaconPort { get; set; } = 57890;

    /// <summary>是否启用 mDNS 服务发现</summary>
    [JsonPropertyName("mdnsEnabled")]
    public bool MdnsEnabled { get; set; } = true;

    /// <summary>是否启用 UDP 本地广播</summary>
    [JsonPropertyName("beaconEnabled")]
    public bool BeaconEnabled { get; set; } = true;

    /// <summary>是否启用本地命名管道（同机 IPC）</summary>
    [JsonPropertyName("localPipeEnabled")]
    public bool LocalPipeEnabled { get; set; } = true;

    /// <summary>手动配置的对端 host:port 列表</summary>
    [JsonPropertyName("manualPeers")]
    public List<string> ManualPeers { get; set; } = new();

    /// <summary>添加手动配对时立即尝试 TCP 连接验证</summary>
    [JsonPropertyName("probeManualPeersOnAdd")]
    public bool ProbeManualPeersOnAdd { get; set; } = true;

    /// <summary>添加手动配对时的探测次数</summary>
    [JsonPropertyName("manualPeerProbeRetries")]
    public int ManualPeerProbeRetries { get; set; } = 3;

    /// <summary>UDP 广播发送间隔（秒）</summary>
    [JsonPropertyName("beaconIntervalSec")]
    public int BeaconIntervalSec { get; set; } = 5;

    /// <summary>对端掉线判定超时（秒）</summary>
    [JsonPropertyName("offlineTimeoutSec")]
    public int OfflineTimeoutSec { get; set; } = 30;
}
