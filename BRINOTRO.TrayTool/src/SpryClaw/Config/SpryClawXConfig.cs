/*
 * Holds the runtime settings read from JSON. Each property is bound to a camelCase key through
 * JsonPropertyName, and its initializer stays in effect when the key is absent from the input.
 * Nearly every property has a default. OcInstances has none, so it stays null unless the JSON
 * supplies the list, and code reading it must allow for that.
 */
namespace BRINOTRO.TrayTool.SpryClaw.Config;

using System.Collections.Generic;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// SpryClawX 运行时配置（JSON）。
/// </summary>
public sealed class SpryClawXConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = false;

    [JsonPropertyName("autoConnect")]
    public bool AutoConnect { get; set; } = true;

    /// <summary>
    /// The WebSocket and HTTP defaults use the same loopback host and port 18789. They differ only
    /// in scheme and in the trailing slash on the WebSocket URL, so moving the gateway to another
    /// port means changing both keys.
    /// </summary>
    [JsonPropertyName("ocWsUrl")]
    public string OcWsUrl { get; set; } = "ws://127.0.0.1:18789/";

    [JsonPropertyName("ocApiUrl")]
    public string OcApiUrl { get; set; } = "http://127.0.0.1:18789";

    /// <summary>
    /// TlsMode and UseTls are independent keys. By default, mode "strict" is paired with UseTls
    /// switched off.
    /// </summary>
    [JsonPropertyName("tlsMode")]
    public string TlsMode { get; set; } = "strict";

    [JsonPropertyName("useTls")]
    public bool UseTls { get; set; } = false;

    [JsonPropertyName("authProtocol")]
    public string AuthProtocol { get; set; } = "v1";

    /// <summary>
    /// With the defaults, the reconnect ceiling of 16000 is sixteen times the initial delay of
    /// 1000, and jitter is given as the fraction 0.2.
    /// </summary>
    [JsonPropertyName("reconnectInitialDelayMs")]
    public int ReconnectInitialDelayMs { get; set; } = 1000;

    [JsonPropertyName("reconnectMaxDelayMs")]
    public int ReconnectMaxDelayMs { get; set; } = 16000;

    [JsonPropertyName("reconnectJitter")]
    public double ReconnectJitter { get; set; } = 0.2;

    [JsonPropertyName("reconnectMaxAttempts")]
    public int ReconnectMaxAttempts { get; set; } = 0;

    [JsonPropertyName("heartbeatIntervalSec")]
    public int HeartbeatIntervalSec { get; set; } = 30;

    [JsonPropertyName("heartbeatTimeoutSec")]
    public int HeartbeatTimeoutSec { get; set; } = 10;

    [JsonPropertyName("rpcTimeoutSec")]
    public int RpcTimeoutSec { get; set; } = 30;

    [JsonPropertyName("maxActiveSessions")]
    public int MaxActiveSessions { get; set; } = 16;

    [JsonPropertyName("sessionTimeoutMinutes")]
    public int SessionTimeoutMinutes { get; set; } = 30;

    [JsonPropertyName("maxContextTurns")]
    public int MaxContextTurns { get; set; } = 10;

    [JsonPropertyName("enableRpaAdapter")]
    public bool EnableRpaAdapter { get; set; } = false;

    [JsonPropertyName("enableWebAdapter")]
    public bool EnableWebAdapter { get; set; } = false;

    [JsonPropertyName("enableAiAdapter")]
    public bool EnableAiAdapter { get; set; } = true;

    [JsonPropertyName("enableSkillAdapter")]
    public bool EnableSkillAdapter { get; set; } = true;

    [JsonPropertyName("enableVoiceAdapter")]
    public bool EnableVoiceAdapter { get; set; } = true;

    [JsonPropertyName("channelPollIntervalSec")]
    public int ChannelPollIntervalSec { get; set; } = 30;

    [JsonPropertyName("historyPollIntervalMs")]
    public int HistoryPollIntervalMs { get; set; } = 4000;

    [JsonPropertyName("aiMaxConcurrency")]
    public int AiMaxConcurrency { get; set; } = 4;

    [JsonPropertyName("aiQueueDepth")]
    public int AiQueueDepth { get; set; } = 16;

    [JsonPropertyName("maxMessagesPerSecondPerChannel")]
    public int MaxMessagesPerSecondPerChannel { get; set; } = 10;

    /// <summary>
    /// The default body limit of 65536 bytes is 64 KiB.
    /// </summary>
    [JsonPropertyName("maxMessageBodyBytes")]
    public int MaxMessageBodyBytes { get; set; } = 65536;

    [JsonPropertyName("enableSemanticClassifier")]
    public bool EnableSemanticClassifier { get; set; } = false;

    [JsonPropertyName("semanticLlmTriggerThreshold")]
    public double SemanticLlmTriggerThreshold { get; set; } = 0.75;

    [JsonPropertyName("semanticLlmTimeoutSec")]
    public int SemanticLlmTimeoutSec { get; set; } = 5;

    [JsonPropertyName("intentCacheTtlSec")]
    public int IntentCacheTtlSec { get; set; } = 600;

    [JsonPropertyName("enableActionPlan")]
    public bool EnableActionPlan { get; set; } = true;

    [JsonPropertyName("actionPlanMaxSteps")]
    public int ActionPlanMaxSteps { get; set; } = 10;

    /// <summary>
    /// 多 OC 实例配置列表。
    /// </summary>
    [JsonPropertyName("ocInstances")]
    public List<OcInstanceConfig>? OcInstances { get; set; }

    /// <summary>
    /// The level is kept as free text, so this class does not check the JSON value against any set
    /// of names.
    /// </summary>
    [JsonPropertyName("logLevel")]
    public string LogLevel { get; set; } = "Info";

    [JsonPropertyName("traceRpcMessages")]
    public bool TraceRpcMessages { get; set; } = false;
}
