using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Gateway;

/// <summary>
/// 13 字段的自定义 Slot 配置。
/// 玩家在 settings.json 中自定义 Provider，零硬编码。
/// </summary>
public sealed class CustomSlotConfig
{
    /// <summary>玩家自己填的标识符，例如 "my-baidu-qianfan"、"my-aliyun-qwen"。</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>SettingsPage 显示用（玩家看到的列表项名称）。</summary>
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>SlotType 字符串，默认 openai-compat。</summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "openai-compat";

    /// <summary>API 端点 URL。</summary>
    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>模型名（玩家填，不假设模型家族）。</summary>
    [JsonPropertyName("model")]
    public string Model { get; set; } = string.Empty;

    /// <summary>API Key（玩家自己管理）。</summary>
    [JsonPropertyName("apiKey")]
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>优先级（越高越优先，默认 25）。</summary>
    [JsonPropertyName("priority")]
    public int Priority { get; set; } = 25;

    /// <summary>是否启用。</summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>是否启用此 Slot 的 Agent 能力。</summary>
    [JsonPropertyName("enabledForAgent")]
    public bool EnabledForAgent { get; set; } = true;

    /// <summary>是否启用此 Slot 的 Chat 能力。</summary>
    [JsonPropertyName("enabledForChat")]
    public bool EnabledForChat { get; set; } = false;

    /// <summary>探测超时（ms）。</summary>
    [JsonPropertyName("probeTimeoutMs")]
    public int ProbeTimeoutMs { get; set; } = 5000;

    /// <summary>
    /// Azure OpenAI API 版本（Type="azure-openai" 时使用）。
    /// </summary>
    [JsonPropertyName("azureApiVersion")]
    public string AzureApiVersion { get; set; } = string.Empty;

    /// <summary>
    /// 扩展 HTTP 头（如 Anthropic "anthropic-version"）。
    /// </summary>
    [JsonPropertyName("extraHeaders")]
    public Dictionary<string, string> ExtraHeaders { get; set; } = new();
}

/// <summary>
/// Ollama 本地 Slot 配置。
/// </summary>
public sealed class OllamaSlotConfig
{
    /// <summary>是否启用 Ollama 本地 fallback。</summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>HTTP Base URL。</summary>
    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = "http://127.0.0.1:11434";

    /// <summary>模型名（默认 llama3）。</summary>
    [JsonPropertyName("model")]
    public string Model { get; set; } = "llama3";

    /// <summary>探测超时（ms）。</summary>
    [JsonPropertyName("probeTimeoutMs")]
    public int ProbeTimeoutMs { get; set; } = 3000;

    /// <summary>启用时验证 model 存在。</summary>
    [JsonPropertyName("verifyModelExists")]
    public bool VerifyModelExists { get; set; } = true;
}
