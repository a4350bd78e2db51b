/*
 * Holds the settings that are serialized to JSON, with defaults used for a new config. Normalize
 * repairs a loaded or edited instance in place. It rewrites legacy path forms, expands environment
 * variables, removes duplicate extra roots, lowercases the enum-like strings and clamps the
 * numbers, so readers need no range checks. It also records in LegacyPathsRewritten whether any
 * path was changed by rewriting. The JsonIgnore members derive the effective models root and
 * router placement from stored fields and are never persisted.
 */
using System.Text.Json.Serialization;

namespace BRINOTRO.LocMind.Core;

/// <summary>LocMind 配置（持久化到 config.json）。</summary>
public sealed class LocMindConfig
{
    /// <summary>配置 schema 版本（便于以后平滑迁移）。</summary>
    public int Schema { get; set; } = 1;

    /// <summary>总开关。</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>模型根目录（绝对路径或含环境变量的路径）。</summary>
    public string ModelsRoot { get; set; } = string.Empty;

    /// <summary>额外模型搜索根目录。</summary>
    public List<string> ExternalRoots { get; set; } = [];

    /// <summary>运行时变体：auto / cuda / vulkan / cpu。</summary>
    public string RuntimeVariant { get; set; } = "auto";

    /// <summary>下载源：auto / github / mirror。</summary>
    public string RuntimeSource { get; set; } = "auto";

    /// <summary>便携运行时目录。</summary>
    public string? RuntimeHome { get; set; }

    /// <summary>本地服务端口。</summary>
    public int Port { get; set; } = 18231;

    /// <summary>是否允许局域网访问（默认 false）。</summary>
    public bool EnableLan { get; set; }

    /// <summary>上下文窗口大小。</summary>
    public int ContextSize { get; set; } = 4096;

    /// <summary>GPU 卸载层数（-1 = 全部尝试 GPU）。</summary>
    public int GpuLayers { get; set; } = -1;

    /// <summary>CPU 线程数（0 = 自动）。</summary>
    public int Threads { get; set; }

    /// <summary>启动超时秒数。</summary>
    public int StartupTimeoutSec { get; set; } = 180;

    /// <summary>是否启用 Flash Attention。</summary>
    public bool FlashAttention { get; set; }

    /// <summary>退出主程序时不关闭本地模型。</summary>
    public bool KeepLoadedOnExit { get; set; }

    /// <summary>自动启动本地服务。</summary>
    public bool AutoStartServer { get; set; } = true;

    /// <summary>把 LocMind 作为保底伙伴接入路由器。</summary>
    public bool IntegrateWithRouter { get; set; } = true;

    /// <summary>面板缩放倍数（0.85~1.4，默认 1.0）。</summary>
    public double UiScale { get; set; } = 1.0;

    /// <summary>路由偏好：local-first / cloud-first / manual。</summary>
    public string RouterPreference { get; set; } = "local-first";

    /// <summary>HuggingFace 域名（可换镜像域名本身）。</summary>
    public string HfEndpoint { get; set; } = "https://huggingface.co";

    /// <summary>HuggingFace 代理地址。</summary>
    public string Proxy { get; set; } = string.Empty;

    /// <summary>透传给 llama-server 的额外参数（空格分隔，高级用户）。</summary>
    public string CustomArgs { get; set; } = string.Empty;

    /// <summary>人格：brinotro-doll / plain / custom。</summary>
    public string Persona { get; set; } = "brinotro-doll";

    /// <summary>自定义系统提示词（Persona=custom 时使用）。</summary>
    public string CustomSystemPrompt { get; set; } = string.Empty;

    /// <summary>采样温度。</summary>
    public double Temperature { get; set; } = 0.8;

    /// <summary>Top-P 采样。</summary>
    public double TopP { get; set; } = 0.9;

    /// <summary>最大生成 token 数。</summary>
    public int MaxTokens { get; set; } = 512;

    /// <summary>上次成功的模型路径。</summary>
    public string? LastModelPath { get; set; }

    /// <summary>有效模型根目录（展开环境变量）。</summary>
    [JsonIgnore]
    public string EffectiveModelsRoot =>
        LocMindPaths.Expand(string.IsNullOrWhiteSpace(ModelsRoot) ? LocMindPaths.ModelsDir : ModelsRoot);

    /// <summary>路由接入时的优先级（越小越靠前）。</summary>
    [JsonIgnore]
    public int RouterPriority => RouterPreference switch
    {
        "cloud-first" => 35,
        "manual" => 35,
        _ => 15,
    };

    /// <summary>
    /// 路由槽位是否启用：总开关开启、接入路由器且偏好不是 manual。
    /// </summary>
    [JsonIgnore]
    public bool RouterSlotEnabled => Enabled && IntegrateWithRouter && RouterPreference != "manual";

    /// <summary>
    /// 上次规范化时是否改写过旧格式路径（改写后应回写一次配置）。
    /// </summary>
    [JsonIgnore]
    public bool LegacyPathsRewritten { get; private set; }

    /// <summary>重写有效的路径值，并记录本次规范化是否改动过配置。</summary>
    private string? RewriteTracked(string? path)
    {
        // The result is compared with the input ignoring case, so a rewrite that only changes
        // letter case does not flag a save. A null or blank result never sets the flag.
        var rewritten = LocMindPaths.RewriteLegacyPath(path);
        if (!string.IsNullOrWhiteSpace(rewritten) &&
            !string.Equals(rewritten, path, StringComparison.OrdinalIgnoreCase))
        {
            // Only ever set here and reset at the start of Normalize, so it describes the latest
            // Normalize call alone.
            LegacyPathsRewritten = true;
        }

        return rewritten;
    }

    /// <summary>
    /// 重写并展开路径值，用于 ModelsRoot / 外部模型根目录 / 上次模型路径 / 运行时目录。
    /// </summary>
    private string? NormalizePath(string? path)
    {
        var rewritten = RewriteTracked(path);
        // Blank results become null, which the nullable path fields use to mean unset. Environment
        // variables are expanded only after the legacy rewrite.
        return string.IsNullOrWhiteSpace(rewritten) ? null : LocMindPaths.Expand(rewritten);
    }

    /// <summary>规范化，防止用户改出非法值。</summary>
    public void Normalize()
    {
        // Reset first so that a config which needed no rewrite does not keep reporting one from an
        // earlier pass.
        LegacyPathsRewritten = false;

        if (Schema < 1)
        {
            Schema = 1;
        }

        // A blank root is replaced by the default models directory before it is rewritten and
        // expanded.
        if (string.IsNullOrWhiteSpace(ModelsRoot))
        {
            ModelsRoot = LocMindPaths.ModelsDir;
        }

        ModelsRoot = NormalizePath(ModelsRoot)!;
        // A null list becomes empty, and blank entries are dropped before normalizing. Duplicates
        // are removed ignoring case after expansion, so two spellings that expand to the same
        // folder keep only the first, in original order.
        ExternalRoots = (ExternalRoots ?? [])
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => NormalizePath(p)!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        LastModelPath = NormalizePath(LastModelPath);

        RuntimeHome = NormalizePath(RuntimeHome);

        // The value is matched trimmed and lowercased, so " CUDA " is stored as "cuda". Null or
        // any unknown value becomes "auto".
        RuntimeVariant = RuntimeVariant?.Trim().ToLowerInvariant() switch
        {
            "cpu" or "cuda" or "vulkan" or "auto" => RuntimeVariant.Trim().ToLowerInvariant(),
            _ => "auto",
        };

        // Only "github" and "mirror" are kept as given. "auto", null and anything else become
        // "auto".
        RuntimeSource = RuntimeSource?.Trim().ToLowerInvariant() switch
        {
            "github" or "mirror" => RuntimeSource.Trim().ToLowerInvariant(),
            _ => "auto",
        };

        // Out-of-range values snap to the nearest bound, for example Port 80 becomes 1024 and
        // GpuLayers -5 becomes -1.
        Port = Math.Clamp(Port, 1024, 65535);
        ContextSize = Math.Clamp(ContextSize, 512, 262144);
        GpuLayers = Math.Clamp(GpuLayers, -1, 999);
        Threads = Math.Clamp(Threads, 0, 128);
        StartupTimeoutSec = Math.Clamp(StartupTimeoutSec, 30, 900);
        MaxTokens = Math.Clamp(MaxTokens, 16, 8192);
        Temperature = Math.Clamp(Temperature, 0.0, 2.0);
        TopP = Math.Clamp(TopP, 0.05, 1.0);
        // NaN or infinity resets to 1.0 instead of being clamped, so an infinite value does not
        // become 1.4.
        UiScale = double.IsFinite(UiScale) ? Math.Clamp(UiScale, 0.85, 1.4) : 1.0;

        // An unknown preference becomes "local-first", which RouterPriority maps to 15 and
        // RouterSlotEnabled treats as enabled.
        RouterPreference = RouterPreference?.Trim().ToLowerInvariant() switch
        {
            "local-first" or "cloud-first" or "manual" => RouterPreference.Trim().ToLowerInvariant(),
            _ => "local-first",
        };

        if (string.IsNullOrWhiteSpace(HfEndpoint))
        {
            HfEndpoint = "https://huggingface.co";
        }

        HfEndpoint = HfEndpoint.TrimEnd('/');

        // Persona is not checked against the listed names; only a blank value is replaced.
        if (string.IsNullOrWhiteSpace(Persona))
        {
            Persona = "brinotro-doll";
        }

        // Turns a JSON null back into an empty string so readers of these three fields need no
        // null checks.
        CustomArgs ??= string.Empty;
        CustomSystemPrompt ??= string.Empty;
        Proxy ??= string.Empty;
    }
}
