/*
 * Holds SAP connector settings, bound to the camelCase JSON keys named in each attribute. Property
 * initializers supply the values used when a key is absent. Default() only constructs an instance,
 * so it yields exactly those initializer values.
 */
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Connectors.Sap;

/// <summary>SAP 连接器配置。对应配置文件 <c>connectors.sap</c> 节点。</summary>
public sealed class SapConfig
{
    [JsonPropertyName("enabled")]       public bool   Enabled              { get; set; } = false;
    [JsonPropertyName("baseUrl")]       public string BaseUrl              { get; set; } = "http://localhost:3456";
    /// <summary>
    /// No key by default; null is stored as is.
    /// </summary>
    [JsonPropertyName("apiKey")]        public string? ApiKey              { get; set; } = null;
    [JsonPropertyName("useSapAsAiBackend")] public bool UseSapAsAiBackend  { get; set; } = true;
    [JsonPropertyName("preferredModel")]    public string PreferredModel   { get; set; } = "super-model";
    [JsonPropertyName("enableTaskPoller")]  public bool EnableTaskPoller   { get; set; } = true;
    [JsonPropertyName("taskPollIntervalSec")]  public int TaskPollIntervalSec    { get; set; } = 15;
    [JsonPropertyName("connectTimeoutMs")]     public int ConnectTimeoutMs       { get; set; } = 5000;
    [JsonPropertyName("reconnectMaxDelaySec")] public int ReconnectMaxDelaySec  { get; set; } = 60;
    [JsonPropertyName("temperature")]       public float? Temperature          { get; set; } = null;
    /// <summary>
    /// Without an initializer, this defaults to the enum's zero value.
    /// </summary>
    [JsonPropertyName("emotionMode")]       public SapEmotionMode EmotionMode   { get; set; }
    [JsonPropertyName("customEmotionPrompt")] public string? CustomEmotionPrompt { get; set; } = null;
    /// <summary>
    /// Defaults to false, like Enabled, which sets it explicitly.
    /// </summary>
    [JsonPropertyName("enableVrmBridge")]   public bool EnableVrmBridge         { get; set; }

    /// <summary>工厂方法：返回默认配置。</summary>
    public static SapConfig Default() => new();
}
