using System.Collections.Generic;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Config;

namespace BRINOTRO.TrayTool.Gateway;

/// <summary>
/// TrayConfig "router": the slots UnifiedAiRouter builds (OC WS, OC HTTP API, Ollama, custom) and
/// how it probes and switches between them. Null in older files; MigrateFromGateway builds it then.
/// </summary>
public sealed class RouterSection
{
    /// <summary>"auto" switches slots by itself; "manual" keeps the chosen one.</summary>
    [JsonPropertyName("mode")] public string Mode { get; set; } = "auto";
    [JsonPropertyName("probeIntervalSec")] public int ProbeIntervalSec { get; set; } = 30;
    [JsonPropertyName("autoFailover")] public bool AutoFailover { get; set; }
    [JsonPropertyName("autoPromote")] public bool AutoPromote { get; set; }
    /// <summary>Flags of <see cref="Gateway.AutoDiscoverStrategy"/>, stored as a number.</summary>
    [JsonPropertyName("autoDiscoverStrategy")] public int AutoDiscoverStrategy { get; set; } = (int)Gateway.AutoDiscoverStrategy.All;
    [JsonPropertyName("ocWs")] public OcWsSlotConfig OcWs { get; set; } = new();
    [JsonPropertyName("ocHttpApi")] public OcHttpApiSlotConfig OcHttpApi { get; set; } = new();
    [JsonPropertyName("ollama")] public OllamaSlotConfig Ollama { get; set; } = new();
    [JsonPropertyName("customSlots")] public List<CustomSlotConfig> CustomSlots { get; set; } = new();

    /// <summary>
    /// Router settings for a config that has only the older gateway section: the primary backend
    /// becomes the OC HTTP API slot, the fallback the Ollama slot, and EnableFallback turns on failover.
    /// </summary>
    public static RouterSection MigrateFromGateway(GatewaySection gw) => new()
    {
        AutoFailover = gw.EnableFallback,
        OcHttpApi = new OcHttpApiSlotConfig { BaseUrl = gw.PrimaryBaseUrl, Model = gw.PrimaryModel, ApiKey = gw.ApiKey },
        Ollama = new OllamaSlotConfig
        {
            Enabled = gw.EnableFallback,
            BaseUrl = string.IsNullOrWhiteSpace(gw.FallbackBaseUrl) ? "http://127.0.0.1:11434" : gw.FallbackBaseUrl,
            Model = string.IsNullOrWhiteSpace(gw.FallbackModel) ? "llama3" : gw.FallbackModel,
        },
    };
}

/// <summary>OpenClaw WebSocket slot (chat path); the port is searched within PortScanRange.</summary>
public sealed class OcWsSlotConfig
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    [JsonPropertyName("host")] public string Host { get; set; } = "127.0.0.1";
    /// <summary>First and last port tried, e.g. [18789, 18792].</summary>
    [JsonPropertyName("portScanRange")] public int[] PortScanRange { get; set; } = { 18789, 18792 };
    [JsonPropertyName("probeTimeoutMs")] public int ProbeTimeoutMs { get; set; } = 3000;
}

/// <summary>OpenClaw OpenAI-compatible HTTP API slot (agent path).</summary>
public sealed class OcHttpApiSlotConfig
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    [JsonPropertyName("baseUrl")] public string BaseUrl { get; set; } = "http://127.0.0.1:11435";
    [JsonPropertyName("model")] public string Model { get; set; } = "openclaw";
    [JsonPropertyName("apiKey")] public string ApiKey { get; set; } = string.Empty;
    [JsonPropertyName("probeTimeoutMs")] public int ProbeTimeoutMs { get; set; } = 5000;
    /// <summary>Probe by listing the models instead of a plain reachability check.</summary>
    [JsonPropertyName("verifyWithModelList")] public bool VerifyWithModelList { get; set; }
}
