using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.FoxBridge;

/// <summary>
/// McpFOX 完整配置对象。
/// </summary>
public sealed class FoxBridgeConfig
{
    /// <summary>
    /// 工厂方法：返回带全部默认字段的配置实例。
    /// </summary>
    public static FoxBridgeConfig Default() => new()
    {
        Enabled = true,
        Port = 7431,
        AutoRegisterOnInstall = true,
        RequestTimeoutSeconds = 90,
        Auth = new FoxBridgeAuthConfig { Enabled = true, Token = null },
        Http = new FoxBridgeHttpConfig(),
        Buffer = new FoxBridgeBufferConfig { MaxQueueSize = 20, ItemTimeoutSeconds = 35 },
        Logging = new FoxBridgeLoggingConfig { Level = "info" },
        Chrome = new FoxBridgeChromeConfig { ExtensionId = null, PingTimeoutSeconds = 3 },
        Tray = new FoxBridgeTrayConfig { ShowStatusIndicator = true }
    };

    /// <summary>是否启用 McpFOX 功能。</summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>HTTP 监听端口（1-65535）。</summary>
    [JsonPropertyName("port")]
    public int Port { get; set; } = 7431;

    /// <summary>是否在安装后自动向 Claude Desktop 写入配置。</summary>
    [JsonPropertyName("autoRegisterOnInstall")]
    public bool AutoRegisterOnInstall { get; set; } = true;

    /// <summary>单个 MCP 请求端到端超时（秒）。</summary>
    [JsonPropertyName("requestTimeoutSeconds")]
    public int RequestTimeoutSeconds { get; set; } = 90;

    /// <summary>认证子配置。</summary>
    [JsonPropertyName("auth")]
    public FoxBridgeAuthConfig Auth { get; set; } = new();

    /// <summary>HTTP 服务子配置。</summary>
    [JsonPropertyName("http")]
    public FoxBridgeHttpConfig Http { get; set; } = new();

    /// <summary>请求缓冲子配置。</summary>
    [JsonPropertyName("buffer")]
    public FoxBridgeBufferConfig Buffer { get; set; } = new();

    /// <summary>日志子配置。</summary>
    [JsonPropertyName("logging")]
    public FoxBridgeLoggingConfig Logging { get; set; } = new();

    /// <summary>Chrome 扩展通信子配置。</summary>
    [JsonPropertyName("chrome")]
    public FoxBridgeChromeConfig Chrome { get; set; } = new();

    /// <summary>托盘相关 UI 配置。</summary>
    [JsonPropertyName("tray")]
    public FoxBridgeTrayConfig Tray { get; set; } = new();
}

/// <summary>认证配置。</summary>
public sealed class FoxBridgeAuthConfig
{
    /// <summary>静态 Bearer token。</summary>
    [JsonPropertyName("token")]
    public string? Token { get; set; }

    /// <summary>是否启用 Bearer 认证。</summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;
}

/// <summary>HTTP 服务配置。</summary>
public sealed class FoxBridgeHttpConfig
{
    /// <summary>最大并发请求数。</summary>
    [JsonPropertyName("maxConcurrentRequests")]
    public int MaxConcurrentRequests { get; set; }

    /// <summary>是否启用 CORS。</summary>
    [JsonPropertyName("corsEnabled")]
    public bool CorsEnabled { get; set; }

    /// <summary>CORS 允许的 Origin 列表。</summary>
    [JsonPropertyName("corsOrigins")]
    public List<string> CorsOrigins { get; set; }

    /// <summary>最大请求体字节数。</summary>
    [JsonPropertyName("maxRequestBodyBytes")]
    public int MaxRequestBodyBytes { get; set; }
}

/// <summary>请求缓冲配置。</summary>
public sealed class FoxBridgeBufferConfig
{
    /// <summary>缓冲队列最大长度。</summary>
    [JsonPropertyName("maxQueueSize")]
    public int MaxQueueSize { get; set; } = 20;

    /// <summary>单条缓冲请求超时（秒）。</summary>
    [JsonPropertyName("itemTimeoutSeconds")]
    public int ItemTimeoutSeconds { get; set; } = 35;
}

/// <summary>日志配置。</summary>
public sealed class FoxBridgeLoggingConfig
{
    /// <summary>日志级别（debug / info / warning）。</summary>
    [JsonPropertyName("level")]
    public string Level { get; set; } = "info";
}

/// <summary>Chrome 扩展通信配置。</summary>
public sealed class FoxBridgeChromeConfig
{
    /// <summary>Chrome 扩展 ID。</summary>
    [JsonPropertyName("extensionId")]
    public string? ExtensionId { get; set; }

    /// <summary>ping/pong 健康检查超时（秒）。</summary>
    [JsonPropertyName("pingTimeoutSeconds")]
    public int PingTimeoutSeconds { get; set; } = 3;
}

/// <summary>托盘 UI 配置。</summary>
public sealed class FoxBridgeTrayConfig
{
    /// <summary>是否在托盘图标上显示状态指示器。</summary>
    [JsonPropertyName("showStatusIndicator")]
    public bool ShowStatusIndicator { get; set; } = true;
}
