/*
 * Defines configuration sections bound to JSON. Each property maps to a camelCase key through
 * JsonPropertyName, and property initializers supply the value used when a key is missing. Most
 * classes are plain data with no validation, so values such as zero or negative counts pass
 * through as written. CompanionsSection is the exception: Default builds a preset list of entries,
 * and Normalize cleans and bounds entries in place after loading.
 */
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Config;

/// <summary>
/// Agent settings. No setter checks ranges or allowed values, so every number and string reaches
/// consumers exactly as the JSON holds it.
/// </summary>
public sealed class AgentConfig
{
    /// <summary>
    /// This property has no initializer, so it is false when the key is absent. The same holds for
    /// every other bool here without an initializer.
    /// </summary>
    [JsonPropertyName("enableAgentRuntime")]
    public bool EnableAgentRuntime { get; set; }
    /// <summary>
    /// Both model ids default to non-empty names, so an empty id appears only when the JSON sets
    /// one explicitly.
    /// </summary>
    [JsonPropertyName("agentModelId")]
    public string AgentModelId { get; set; } = "brinotro";
    [JsonPropertyName("fallbackModelId")]
    public string FallbackModelId { get; set; } = "llama3";
    [JsonPropertyName("systemPrompt")]
    public string SystemPrompt { get; set; } = string.Empty;
    [JsonPropertyName("maxPlanSteps")]
    public int MaxPlanSteps { get; set; } = 20;
    [JsonPropertyName("taskTimeoutSec")]
    public int TaskTimeoutSec { get; set; } = 300;
    /// <summary>
    /// This is a free string defaulting to "red". No set of allowed values is enforced in this
    /// class.
    /// </summary>
    [JsonPropertyName("humanInLoopMinLevel")]
    public string HumanInLoopMinLevel { get; set; } = "red";
    [JsonPropertyName("enableTutorial")]
    public bool EnableTutorial { get; set; }
    /// <summary>
    /// Path-like strings in this file default to empty rather than null, so reading them needs no
    /// null check unless the JSON explicitly sets null.
    /// </summary>
    [JsonPropertyName("tutorialDir")]
    public string TutorialDir { get; set; } = string.Empty;
    [JsonPropertyName("memoryDbPath")]
    public string MemoryDbPath { get; set; } = string.Empty;
    [JsonPropertyName("enableLlmClassifier")]
    public bool EnableLlmClassifier { get; set; } = true;
    [JsonPropertyName("handoffMaxSteps")]
    public int HandoffMaxSteps { get; set; } = 10;
    [JsonPropertyName("magenticMaxIter")]
    public int MagenticMaxIter { get; set; } = 6;
    [JsonPropertyName("enableSkillStore")]
    public bool EnableSkillStore { get; set; } = true;
    [JsonPropertyName("localSkillsDir")]
    public string LocalSkillsDir { get; set; } = string.Empty;
    [JsonPropertyName("enableVectorSearch")]
    public bool EnableVectorSearch { get; set; } = true;
    [JsonPropertyName("vectorMemoryDbPath")]
    public string VectorMemoryDbPath { get; set; } = string.Empty;
    [JsonPropertyName("enableHumanInLoop")]
    public bool EnableHumanInLoop { get; set; } = true;
    [JsonPropertyName("enableOmniAssistant")]
    public bool EnableOmniAssistant { get; set; }
    [JsonPropertyName("enableGroupManager")]
    public bool EnableGroupManager { get; set; }
    [JsonPropertyName("maxGroupAgentCount")]
    public int MaxGroupAgentCount { get; set; } = 5;
    /// <summary>
    /// Unlike the other lists in this file, this one is nullable and has no initializer. A missing
    /// key leaves it null, not an empty list.
    /// </summary>
    [JsonPropertyName("groupAgentConfigs")]
    public List<AgentGroupMemberConfig>? GroupAgentConfigs { get; set; }
    [JsonPropertyName("enableWebCompanion")]
    public bool EnableWebCompanion { get; set; }
    [JsonPropertyName("enablePerfMonitor")]
    public bool EnablePerfMonitor { get; set; } = true;
    [JsonPropertyName("webCompanionDbPath")]
    public string WebCompanionDbPath { get; set; } = string.Empty;
    [JsonPropertyName("cronMaxConcurrency")]
    public int CronMaxConcurrency { get; set; } = 2;
    [JsonPropertyName("cronHeartbeatSec")]
    public int CronHeartbeatSec { get; set; } = 30;
    [JsonPropertyName("cronCompensateMissedRuns")]
    public bool CronCompensateMissedRuns { get; set; }
    [JsonPropertyName("webFetchTimeoutSec")]
    public int WebFetchTimeoutSec { get; set; } = 15;
    [JsonPropertyName("fillScreenshotEnabled")]
    public bool FillScreenshotEnabled { get; set; } = true;
    [JsonPropertyName("fillFieldTimeoutSec")]
    public int FillFieldTimeoutSec { get; set; } = 5;
    [JsonPropertyName("fieldCacheTtlDays")]
    public int FieldCacheTtlDays { get; set; } = 7;
    /// <summary>
    /// Because this is an int, a JSON number beyond the int range makes deserialization fail
    /// instead of being clamped.
    /// </summary>
    [JsonPropertyName("exportPbkdf2Iterations")]
    public int ExportPbkdf2Iterations { get; set; } = 310000;
    [JsonPropertyName("enableFillRollback")]
    public bool EnableFillRollback { get; set; } = true;
    [JsonPropertyName("screenshotCacheSec")]
    public int ScreenshotCacheSec { get; set; } = 2;
    [JsonPropertyName("enableToggleFieldFill")]
    public bool EnableToggleFieldFill { get; set; } = true;
    [JsonPropertyName("cronRecoverOnRestart")]
    public bool CronRecoverOnRestart { get; set; } = true;
    [JsonPropertyName("formFieldLearningEnabled")]
    public bool FormFieldLearningEnabled { get; set; } = true;
    [JsonPropertyName("formFieldLearningMinCount")]
    public int FormFieldLearningMinCount { get; set; } = 3;
    [JsonPropertyName("enableChatAssist")]
    public bool EnableChatAssist { get; set; }
    /// <summary>
    /// Several names are stored as one comma-joined string, not as a JSON array.
    /// </summary>
    [JsonPropertyName("chatAssistPlatforms")]
    public string ChatAssistPlatforms { get; set; } = "WeChat,QQ";
    [JsonPropertyName("chatContextMessages")]
    public int ChatContextMessages { get; set; } = 15;
    [JsonPropertyName("chatAssistCharDelayMs")]
    public int ChatAssistCharDelayMs { get; set; } = 30;
}

/// <summary>
/// This is one element of AgentConfig.GroupAgentConfigs. All strings default to empty except
/// DefaultEmotion, which defaults to "neutral".
/// </summary>
public sealed class AgentGroupMemberConfig
{
    [JsonPropertyName("agentId")]
    public string AgentId { get; set; } = string.Empty;
    [JsonPropertyName("agentName")]
    public string AgentName { get; set; } = string.Empty;
    /// <summary>
    /// It uses the same JSON key as AgentConfig.SystemPrompt, but at the per-member level.
    /// </summary>
    [JsonPropertyName("systemPrompt")]
    public string SystemPrompt { get; set; } = string.Empty;
    [JsonPropertyName("defaultEmotion")]
    public string DefaultEmotion { get; set; } = "neutral";
}

/// <summary>
/// Automation settings. Like AgentConfig, defaults come only from initializers and no value is
/// checked here.
/// </summary>
public sealed class RpaConfig
{
    [JsonPropertyName("enableRpa")]
    public bool EnableRpa { get; set; }
    [JsonPropertyName("exePath")]
    public string ExePath { get; set; } = string.Empty;
    [JsonPropertyName("workflowDir")]
    public string WorkflowDir { get; set; } = string.Empty;
    [JsonPropertyName("startTimeoutSec")]
    public int StartTimeoutSec { get; set; } = 30;
    [JsonPropertyName("stopTimeoutSec")]
    public int StopTimeoutSec { get; set; } = 5;
    [JsonPropertyName("maxRestartCount")]
    public int MaxRestartCount { get; set; } = 3;
    [JsonPropertyName("taskTimeoutSec")]
    public int TaskTimeoutSec { get; set; } = 300;
    [JsonPropertyName("headless")]
    public bool Headless { get; set; } = true;
    [JsonPropertyName("enableVisionLayer")]
    public bool EnableVisionLayer { get; set; }
    /// <summary>
    /// The two numbered layers default on, while the vision layer and the smart vision fallback
    /// default off.
    /// </summary>
    [JsonPropertyName("enableL1Uia3")]
    public bool EnableL1Uia3 { get; set; } = true;
    [JsonPropertyName("enableL2Cdp")]
    public bool EnableL2Cdp { get; set; } = true;
    [JsonPropertyName("cdpPort")]
    public int CdpPort { get; set; } = 9222;
    [JsonPropertyName("cdpHost")]
    public string CdpHost { get; set; } = "localhost";
    [JsonPropertyName("cdpConnectionPoolSize")]
    public int CdpConnectionPoolSize { get; set; } = 2;
    [JsonPropertyName("firefoxDebugPort")]
    public int FirefoxDebugPort { get; set; } = 6000;
    /// <summary>
    /// This is a double defaulting to 0.8, with no range enforced by this class.
    /// </summary>
    [JsonPropertyName("templateMatchThreshold")]
    public double TemplateMatchThreshold { get; set; } = 0.8;
    [JsonPropertyName("ocrLanguage")]
    public string OcrLanguage { get; set; } = "auto";
    [JsonPropertyName("enableSmartVisionFallback")]
    public bool EnableSmartVisionFallback { get; set; }
    /// <summary>
    /// This string and OcrLanguage both default to "auto". Neither is checked against a fixed set
    /// of values.
    /// </summary>
    [JsonPropertyName("smartVisionBackend")]
    public string SmartVisionBackend { get; set; } = "auto";
    [JsonPropertyName("enableDynamicRpa")]
    public bool EnableDynamicRpa { get; set; }
    [JsonPropertyName("screenObserveIntervalMs")]
    public int ScreenObserveIntervalMs { get; set; } = 2000;
    [JsonPropertyName("dynamicRpaMaxSteps")]
    public int DynamicRpaMaxSteps { get; set; } = 10;
    [JsonPropertyName("dynamicRpaRiskPreference")]
    public string DynamicRpaRiskPreference { get; set; } = "standard";
    [JsonPropertyName("enableOfficeAssist")]
    public bool EnableOfficeAssist { get; set; }
    [JsonPropertyName("officeInteropMode")]
    public string OfficeInteropMode { get; set; } = "openxml_only";
    [JsonPropertyName("enableMcpFoxIntegration")]
    public bool EnableMcpFoxIntegration { get; set; }
    /// <summary>
    /// The default base URL points at the local machine. The related bearer token defaults to
    /// empty.
    /// </summary>
    [JsonPropertyName("mcpFoxBaseUrl")]
    public string McpFoxBaseUrl { get; set; } = "http://localhost:7431";
    [JsonPropertyName("mcpFoxBearerToken")]
    public string McpFoxBearerToken { get; set; } = string.Empty;
    [JsonPropertyName("enableMcpFoxPlugin")]
    public bool EnableMcpFoxPlugin { get; set; } = true;
    [JsonPropertyName("mcpFoxAsWebBackend")]
    public bool McpFoxAsWebBackend { get; set; } = true;
    [JsonPropertyName("mcpFoxFetchTimeoutSec")]
    public int McpFoxFetchTimeoutSec { get; set; } = 30;
    [JsonPropertyName("mcpFoxQualityScoreThreshold")]
    public int McpFoxQualityScoreThreshold { get; set; } = 30;
    [JsonPropertyName("mcpFoxCacheIntegrationEnabled")]
    public bool McpFoxCacheIntegrationEnabled { get; set; } = true;
}

/// <summary>
/// Defaults leave this disabled and not auto-launched, while CloseWithTrayTool, ShowToastOnMessage
/// and EnableClawChatUi default to true.
/// </summary>
public sealed class ClawxConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }
    [JsonPropertyName("exePath")]
    public string ExePath { get; set; } = string.Empty;
    [JsonPropertyName("autoLaunchWithTrayTool")]
    public bool AutoLaunchWithTrayTool { get; set; }
    [JsonPropertyName("closeWithTrayTool")]
    public bool CloseWithTrayTool { get; set; } = true;
    [JsonPropertyName("bridgePort")]
    public int BridgePort { get; set; } = 18789;
    [JsonPropertyName("deepLinkOnOpen")]
    public string DeepLinkOnOpen { get; set; } = "chat";
    [JsonPropertyName("showToastOnMessage")]
    public bool ShowToastOnMessage { get; set; } = true;
    [JsonPropertyName("sharedDeviceId")]
    public bool SharedDeviceId { get; set; }
    /// <summary>
    /// This is held as plain text, not parsed as a version.
    /// </summary>
    [JsonPropertyName("lastKnownVersion")]
    public string LastKnownVersion { get; set; } = string.Empty;
    [JsonPropertyName("enableClawChatUi")]
    public bool EnableClawChatUi { get; set; } = true;
    [JsonPropertyName("chatWindowStatePath")]
    public string ChatWindowStatePath { get; set; } = string.Empty;
}

/// <summary>外部 Companion：白名单 CLI，不接受复合 Shell</summary>
public sealed class CompanionsSection
{
    /// <summary>
    /// The whole section is off by default, regardless of the state of individual entries.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }
    [JsonPropertyName("rejectShell")]
    public bool RejectShell { get; set; } = true;
    /// <summary>
    /// The initializer gives an empty list when the key is missing, so Normalize can read
    /// Entries.Count directly in that case.
    /// </summary>
    [JsonPropertyName("entries")]
    public List<CompanionEntryConfig> Entries { get; set; } = new();

    /// <summary>
    /// Builds the preset. The section is disabled, shell rejection is on, and there are three
    /// entries, each disabled with an empty Path. The entries are added to the list created by the
    /// property initializer, not to a replacement list.
    /// </summary>
    public static CompanionsSection Default() => new()
    {
        Enabled = false,
        RejectShell = true,
        Entries =
        {
            new CompanionEntryConfig
            {
                // Preset ids are already lowercase and trimmed, matching what Normalize produces.
                Id = "openclaw",
                DisplayName = "OpenClaw",
                Path = "",
                Subcommands = new List<string> { "status", "reload" },
                TimeoutMs = 30000,
                Enabled = false,
                Note = "本机 OpenClaw CLI；路径可留空由启动探测自动填充",
            },
            new CompanionEntryConfig
            {
                Id = "codex",
                DisplayName = "Codex CLI",
                Path = "",
                Subcommands = new List<string> { "exec" },
                TimeoutMs = 120000,
                Enabled = false,
                Note = "OpenAI Codex CLI（npm 全局安装时通常为 .cmd，不建议直接登记）",
            },
            new CompanionEntryConfig
            {
                Id = "hermes",
                DisplayName = "Hermes Agent",
                Path = "",
                Subcommands = new List<string> { "run" },
                TimeoutMs = 120000,
                Enabled = false,
                Note = "Hermes Agent CLI；填写 exe 绝对路径后置 enabled=true",
            },
        },
    };

    /// <summary>
    /// Cleans entries in place, and running it twice gives the same result as running it once. It
    /// caps the count, normalizes ids, dedupes subcommands and resets timeouts that are out of
    /// range.
    /// </summary>
    public void Normalize()
    {
        // Only the first 32 entries are kept. For example, 40 entries means RemoveRange(32, 8)
        // drops the last 8.
        if (Entries.Count > 32)
            Entries.RemoveRange(32, Entries.Count - 32);
        foreach (var e in Entries)
        {
            // A null id becomes empty, then is trimmed and lowercased. For example, " Foo "
            // becomes "foo".
            e.Id = (e.Id ?? "").Trim().ToLowerInvariant();
            var subs = new List<string>();
            // A null subcommand list is treated as empty, and a new list always replaces the old
            // one.
            foreach (var sub in e.Subcommands ?? new List<string>())
            {
                var t = (sub ?? "").Trim();
                // Blank items are dropped, and duplicates are compared ignoring case, keeping the
                // first spelling. For example, ["run", " RUN ", ""] becomes ["run"].
                if (t.Length > 0 && !subs.Contains(t, StringComparer.OrdinalIgnoreCase))
                    subs.Add(t);
            }
            e.Subcommands = subs;
            // Values outside 5000..600000 are reset to 120000, not clamped to the nearer bound. So
            // 3000 becomes 120000 and 700000 becomes 120000, while 5000 and 600000 themselves are
            // kept.
            if (e.TimeoutMs < 5000 || e.TimeoutMs > 600000) e.TimeoutMs = 120000;
        }
    }
}

/// <summary>
/// This is one companion entry. WorkingDir is its only nullable field, so a missing key yields null
/// rather than an empty string.
/// </summary>
public sealed class CompanionEntryConfig
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;
    [JsonPropertyName("subcommands")]
    public List<string> Subcommands { get; set; } = new();
    /// <summary>
    /// The default equals the value Normalize substitutes for a timeout that is out of range.
    /// </summary>
    [JsonPropertyName("timeoutMs")]
    public int TimeoutMs { get; set; } = 120000;
    [JsonPropertyName("workingDir")]
    public string? WorkingDir { get; set; }
    [JsonPropertyName("note")]
    public string Note { get; set; } = string.Empty;
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }
}

/// <summary>
/// Every flag defaults to true except SyncCharacterDisplay, which has no initializer and so is
/// false.
/// </summary>
public sealed class CohortSyncConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;
    [JsonPropertyName("oneClick")]
    public bool OneClick { get; set; } = true;
    [JsonPropertyName("syncResolution")]
    public bool SyncResolution { get; set; } = true;
    [JsonPropertyName("syncCharacterDisplay")]
    public bool SyncCharacterDisplay { get; set; }
    [JsonPropertyName("syncHotkeys")]
    public bool SyncHotkeys { get; set; } = true;
    [JsonPropertyName("syncClickThrough")]
    public bool SyncClickThrough { get; set; } = true;
    /// <summary>
    /// This is a free string defaulting to "leader-only". No allowed values are enforced here.
    /// </summary>
    [JsonPropertyName("syncPolicy")]
    public string SyncPolicy { get; set; } = "leader-only";
    [JsonPropertyName("broadcastLocal")]
    public bool BroadcastLocal { get; set; } = true;
}
