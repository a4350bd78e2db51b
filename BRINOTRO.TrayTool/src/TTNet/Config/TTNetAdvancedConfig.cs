using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.TTNet.Config;

/// <summary>
/// 高级配置（Advanced）。
/// 覆盖 v2.1.x 的 SoftSyncOptions 引用、连接层调优、告警冷却等。
/// </summary>
public sealed class TTNetAdvancedConfig
{
    /// <summary>对端发送队列容量（条）</summary>
    [JsonPropertyName("sendQueueCapacity")]
    public int SendQueueCapacity { get; set; } = 128;

    /// <summary>重连初始退避延迟（ms）</summary>
    [JsonPropertyName("reconnectBaseDelayMs")]
    public int ReconnectBaseDelayMs { get; set; } = 500;

    /// <summary>重连最大退避延迟（ms）</summary>
    [JsonPropertyName("reconnectMaxDelayMs")]
    public int ReconnectMaxDelayMs { get; set; } = 30_000;

    /// <summary>单条消息最大字节数（防恶意消息）</summary>
    [JsonPropertyName("maxMessageBytes")]
    public int MaxMessageBytes { get; set; } = 1024 * 1024;

    /// <summary>是否启用详细协议日志</summary>
    [JsonPropertyName("verboseLog")]
    public bool VerboseLog { get; set; } = false;

    /// <summary>TCP 监听端口（0 = 自动分配）</summary>
    [JsonPropertyName("listenPort")]
    public int ListenPort { get; set; } = 0;

    /// <summary>发现新节点时推送 NPEN7 通知</summary>
    [JsonPropertyName("notifyNewPeerDiscovery")]
    public bool NotifyNewPeerDiscovery { get; set; } = false;

    /// <summary>节点离线时推送 NPEN7 通知</summary>
    [JsonPropertyName("notifyPeerOffline")]
    public bool NotifyPeerOffline { get; set; } = false;

    /// <summary>是否允许本实例成为协调者（可被其他成员选为 Leader）</summary>
    [JsonPropertyName("allowCoordinator")]
    public bool AllowCoordinator { get; set; } = true;

    /// <summary>
    /// 系统健康告警冷却（秒）。
    /// -1=跟随全局 SpryConfig.CrashCooldownSeconds；0=关闭；>0=独立 cooldown。
    /// </summary>
    [JsonPropertyName("healthAlertCooldownSec")]
    public int HealthAlertCooldownSec { get; set; } = -1;
}
