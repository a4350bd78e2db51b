// ============================================================
// Dto.cs - TrayTool ↔ BRINOTRO Gateway IPC Data Transfer Objects
// ============================================================
namespace BRINOTRO.TrayTool.Gateway;

/// <summary>
/// 自动配置扫描的结果汇总。
/// 包含 OpenClaw 双端口、Ollama 模型列表等探测信息。
/// </summary>
public sealed class AutoConfigResult
{
    /// <summary>OpenClaw WebSocket 地址，如 ws://127.0.0.1:8083（null = 未发现）</summary>
    public string? OcWsUrl { get; init; }

    /// <summary>OpenClaw HTTP API 地址，如 http://127.0.0.1:3002（null = 未启用/未发现）</summary>
    public string? OcHttpApiUrl { get; init; }

    /// <summary>OpenClaw 版本号，如 0.1.0（null = 未探测到）</summary>
    public string? OcVersion { get; init; }

    /// <summary>OpenClaw HTTP API 是否已启用</summary>
    public bool OcHttpEnabled { get; init; }

    /// <summary>Ollama 服务地址，如 http://127.0.0.1:11434（null = 未发现）</summary>
    public string? OllamaBaseUrl { get; init; }

    /// <summary>Ollama 可用模型名称列表</summary>
    public IReadOnlyList<string> OllamaModels { get; init; } = Array.Empty<string>();

    /// <summary>Ollama 推荐首选模型（优先非 embed 模型）</summary>
    public string? OllamaBestModel { get; init; }

    /// <summary>使用的探测策略（用于日志记录）</summary>
    public AutoDiscoverStrategy Strategy { get; init; }

    /// <summary>探测耗时</summary>
    public TimeSpan Elapsed { get; init; }

    /// <summary>至少一个组件被发现</summary>
    public bool IsAnyFound => OcWsUrl is not null || OcHttpApiUrl is not null || OllamaBaseUrl is not null;

    /// <summary>
    /// 诊断日志。
    /// 记录每步探测的结果、使用的方法、失败原因等，确保任何"找不到"的根因可追溯。
    /// </summary>
    public IReadOnlyList<string> Diagnostics { get; init; } = Array.Empty<string>();
}
