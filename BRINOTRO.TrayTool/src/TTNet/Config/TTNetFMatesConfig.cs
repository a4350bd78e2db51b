using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.TTNet.Config;

/// <summary>
/// FMates 多开实例配置。
/// 对应 v2.1.x 的 FMatesConfig。
/// </summary>
public sealed class TTNetFMatesConfig
{
    /// <summary>是否启用 FMates 多机并存模式</summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = false;

    /// <summary>同机最多允许运行的 TTNet 实例数</summary>
    [JsonPropertyName("maxLocalInstances")]
    public int MaxLocalInstances { get; set; } = 4;

    /// <summary>主控实例单例命名管道名称</summary>
    [JsonPropertyName("primaryPipeName")]
    public string PrimaryPipeName { get; set; } = "brinotro-ttnet-primary";

    /// <summary>运行时角色：Primary / Secondary（JSON 不序列化）</summary>
    [JsonIgnore]
    public string RuntimeRole { get; set; } = "Secondary";
}
