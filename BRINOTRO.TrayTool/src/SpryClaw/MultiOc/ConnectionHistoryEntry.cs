using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// 连接历史条目（按 user@host:port 去重,记录成功连接的元数据）。
/// </summary>
public sealed class ConnectionHistoryEntry
{
    /// <summary>目标 SSH 主机</summary>
    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    /// <summary>SSH 端口（默认 22）</summary>
    [JsonPropertyName("port")]
    public int Port { get; set; } = 22;

    /// <summary>SSH 用户名</summary>
    [JsonPropertyName("user")]
    public string User { get; set; } = "";

    /// <summary>认证方式</summary>
    [JsonPropertyName("authType")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SshAuthType AuthType { get; set; } = SshAuthType.Password;

    /// <summary>SSH 私钥路径</summary>
    [JsonPropertyName("keyPath")]
    public string? KeyPath { get; set; }

    /// <summary>远程 Agent 端口（每台远程主机可自定义,默认 18789）</summary>
    [JsonPropertyName("agentPort")]
    public int AgentPort { get; set; } = 18789;

    /// <summary>本地回环端口</summary>
    [JsonPropertyName("localPort")]
    public int LocalPort { get; set; }

    /// <summary>最近一次成功连接的时间</summary>
    [JsonPropertyName("lastSuccessAt")]
    public DateTimeOffset LastSuccessAt { get; set; }

    /// <summary>平均连接耗时（毫秒）</summary>
    [JsonPropertyName("avgConnectMs")]
    public long AvgConnectMs { get; set; }

    /// <summary>成功次数</summary>
    [JsonPropertyName("successCount")]
    public int SuccessCount { get; set; }

    /// <summary>失败次数</summary>
    [JsonPropertyName("failCount")]
    public int FailCount { get; set; }

    /// <summary>最后使用的 SSH 引擎。</summary>
    [JsonPropertyName("lastSshBackend")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SshBackendKind LastSshBackend { get; set; }

    /// <summary>用户自定义标签（为空时显示 user@host:port）</summary>
    [JsonPropertyName("label")]
    public string? Label { get; set; }

    /// <summary>
    /// 去重键:user@host:port
    /// </summary>
    [JsonIgnore]
    public string Key => $"{User}@{Host}:{Port}";

    /// <summary>
    /// 显示用 host:port 字符串
    /// </summary>
    [JsonIgnore]
    public string HostPort => Port != 22 ? $"{Host}:{Port}" : Host;

    /// <summary>
    /// 显示名称: Label 优先,否则 user@host:port
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Label) ? User + "@" + HostPort : Label;
}
