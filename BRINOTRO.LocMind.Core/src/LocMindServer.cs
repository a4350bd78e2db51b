/*
 * Two data holders for the local model server, both with init-only properties, so a change means
 * building a new instance. LocMindEndpoint describes where an OpenAI-compatible API is reachable
 * and derives its request URLs from BaseUrl. ServerStatus is a snapshot of lifecycle state. Its
 * label, colour, busy flags and uptime text are computed from State and StartedAt on each read.
 * EndpointUrl and HostUrl are built from the port alone as loopback addresses, independent of any
 * BaseUrl.
 */
namespace BRINOTRO.LocMind.Core;

/// <summary>本地模型服务端的 OpenAI 兼容端点。</summary>
public sealed class LocMindEndpoint
{
    /// <summary>本地服务端口。</summary>
    public int Port { get; init; }

    /// <summary>http://127.0.0.1:Port/v1</summary>
    public string BaseUrl { get; init; } = string.Empty;

    /// <summary>已加载模型名。</summary>
    public string Model { get; init; } = "locmind";

    /// <summary>API Key。</summary>
    public string ApiKey { get; init; } = string.Empty;

    /// <summary>人类可读的模型名（无 .gguf 后缀）。</summary>
    public string ModelDisplayName { get; init; } = string.Empty;

    /// <summary>chat/completions 完整地址。</summary>
    public string ChatCompletionsUrl => BaseUrl.TrimEnd('/') + "/chat/completions";

    /// <summary>OpenAI 探活用的 models 地址。</summary>
    public string ModelsUrl => BaseUrl.TrimEnd('/') + "/models";

    /// <summary>主机（供高级设置展示）。</summary>
    public string HostUrl => $"http://127.0.0.1:{Port}";
}

/// <summary>本地服务的运行状态快照（供 UI 状态卡 / 高级面板绑定）。</summary>
public sealed class ServerStatus
{
    /// <summary>当前生命周期状态。</summary>
    public LocMindState State { get; init; }

    /// <summary>端点端口（未运行时可能为 0）。</summary>
    public int Port { get; init; }

    /// <summary>本地服务进程号（未运行时为 0）。</summary>
    public int Pid { get; init; }

    /// <summary>是否已成功加载模型并可对话。</summary>
    public bool IsRunning => State == LocMindState.Running;

    /// <summary>是否处于启动/停止过渡阶段。</summary>
    public bool IsBusy => State is LocMindState.Starting or LocMindState.Stopping;

    /// <summary>启动时间（未运行时为 null）。</summary>
    public DateTime? StartedAt { get; init; }

    /// <summary>状态标签。</summary>
    public string StateLabel => State switch
    {
        LocMindState.Running => "运行中",
        LocMindState.Starting => "启动中",
        LocMindState.Stopping => "停止中",
        LocMindState.Stopped => "未启动",
        LocMindState.RuntimeMissing => "缺少运行时",
        LocMindState.ModelMissing => "未选择模型",
        LocMindState.NotConfigured => "待配置",
        LocMindState.Error => "异常",
        _ => "未知",
    };

    /// <summary>状态颜色十六进制。</summary>
    public string StateColor => State switch
    {
        LocMindState.Running => "#3DD68C",
        LocMindState.Starting or LocMindState.Stopping => "#F0A020",
        LocMindState.Error => "#E05252",
        LocMindState.RuntimeMissing => "#E08A40",
        _ => "#7C7C90",
    };

    /// <summary>本地服务端端点（OpenAI 兼容）。</summary>
    public string EndpointUrl => Port > 0 ? $"http://127.0.0.1:{Port}/v1" : "—";

    /// <summary>已加载模型的 GGUF 路径。</summary>
    public string ModelPath { get; init; } = string.Empty;

    /// <summary>已加载模型名。</summary>
    public string ModelName { get; init; } = string.Empty;

    /// <summary>错误码。</summary>
    public string? ErrorCode { get; init; }

    /// <summary>错误信息。</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>最近日志行。</summary>
    public IReadOnlyList<string> RecentLogs { get; init; } = [];

    /// <summary>运行时版本标签。</summary>
    public string? RuntimeVersion { get; init; }

    /// <summary>运行时变体（cuda / vulkan / cpu）。</summary>
    public string? RuntimeVariant { get; init; }

    /// <summary>运行时长文本。</summary>
    public string UptimeText
    {
        get
        {
            // Uptime shows only while Running; a start time left over from a stopped or failed run
            // still gives "—".
            if (StartedAt is null || !IsRunning)
            {
                return "—";
            }

            // Uses the local clock on every read, so StartedAt must also be local time. A bound UI
            // has to re-read the property to see it advance.
            var span = DateTime.Now - StartedAt.Value;
            // Under an hour this shows minutes and seconds, for example 42 min 7 s gives "42m 7s".
            // Otherwise whole hours are truncated and seconds dropped, so 1 h 30 min 15 s gives
            // "1h 30m" and 26 h 5 min gives "26h 5m".
            return span.TotalHours < 1
                ? $"{span.Minutes}m {span.Seconds}s"
                : $"{(int)span.TotalHours}h {span.Minutes}m";
        }
    }
}
