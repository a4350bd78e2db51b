/*
 * Declares the configuration sections that System.Text.Json reads and writes: each property is
 * bound to a camelCase JSON key, and its initializer supplies the value whenever that key is
 * absent. Almost every class is passive data with no range or format checks. Three places hold
 * logic. LoggingSection maps its per-channel booleans to channel ids and passes that lookup to
 * TtLogChannel.ApplyConfig. WtSection.ValidateAndRepair rewrites bad route, placement and
 * hold-time values in place. AuthSection derives its effective URLs either from the AuthProfiles
 * table or, for the custom profile only, from its own raw URL fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Config;

/// <summary>
/// Holds hotkey chords as plain text in the form modifier+key. Nothing in this class parses,
/// validates or de-duplicates them, so a malformed chord, or two actions sharing one chord, is
/// stored exactly as given.
/// </summary>
public sealed class Hotkeys
{
    /// <summary>
    /// Enabled is the only non-string member here. Each key string below defaults to a Ctrl+Alt
    /// chord with a distinct final key.
    /// </summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    [JsonPropertyName("bossKey")] public string BossKey { get; set; } = "Ctrl+Alt+F";
    [JsonPropertyName("muteKey")] public string MuteKey { get; set; } = "Ctrl+Alt+M";
    [JsonPropertyName("nextSkinKey")] public string NextSkinKey { get; set; } = "Ctrl+Alt+N";
    [JsonPropertyName("emoHappyKey")] public string EmoHappyKey { get; set; } = "Ctrl+Alt+1";
    [JsonPropertyName("emoThinkKey")] public string EmoThinkKey { get; set; } = "Ctrl+Alt+2";
    [JsonPropertyName("settingsKey")] public string SettingsKey { get; set; } = "Ctrl+Alt+S";
    [JsonPropertyName("passThroughKey")] public string PassThroughKey { get; set; } = "Ctrl+Alt+T";
    [JsonPropertyName("voiceControlKey")] public string VoiceControlKey { get; set; } = "Ctrl+Alt+V";

    // v2.1.5: RPA 三级热键可配置（替代硬编码 Alt+W/S/F/R），默认值与原行为一致
    [JsonPropertyName("rpaSummarizeKey")] public string RpaSummarizeKey { get; set; } = "Alt+W";
    /// <summary>
    /// The four RPA keys default to single-modifier Alt chords, unlike the Ctrl+Alt chords above. A
    /// user value replaces the default only when the matching JSON key is present.
    /// </summary>
    [JsonPropertyName("rpaArchiveKey")]   public string RpaArchiveKey   { get; set; } = "Alt+S";
    [JsonPropertyName("rpaFormFillKey")]  public string RpaFormFillKey  { get; set; } = "Alt+F";
    [JsonPropertyName("rpaReplyKey")]     public string RpaReplyKey     { get; set; } = "Alt+R";
}

/// <summary>
/// Restart-supervision settings. The two flags declared without initializers default to false, so
/// automatic launch and restart after a normal exit stay off until the JSON sets them.
/// </summary>
public sealed class Guardian
{
    /// <summary>
    /// Master switch for this section. It defaults to true, independently of the two opt-in flags
    /// below.
    /// </summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;

    // true = 进程常驻轮询监测，本体未运行时自动拉起。
    // 默认 false（需用户显式开启）。
    [JsonPropertyName("autoLaunchUnity")] public bool AutoLaunchUnity { get; set; }

    // true = 本体以退出码 0 正常关闭后也执行重启。默认 false。
    [JsonPropertyName("restartOnNormalExit")] public bool RestartOnNormalExit { get; set; }
    /// <summary>
    /// Heartbeat interval in seconds, restart-attempt cap and reset window in minutes, defaulting
    /// to 5, 5 and 10. Zero or negative values are not rejected here and reach any reader
    /// unchanged.
    /// </summary>
    [JsonPropertyName("heartbeatIntervalSec")] public int HeartbeatIntervalSec { get; set; } = 5;
    [JsonPropertyName("maxRestartAttempts")] public int MaxRestartAttempts { get; set; } = 5;
    [JsonPropertyName("resetAfterMinutes")] public int ResetAfterMinutes { get; set; } = 10;
}
/// <summary>
/// Notification toggles beside a master Enabled switch. SkinEvents has no initializer, so it alone
/// defaults to false; the other category toggles default to true.
/// </summary>
public sealed class Notifications
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    [JsonPropertyName("skinEvents")] public bool SkinEvents { get; set; }
    [JsonPropertyName("affectionEvents")] public bool AffectionEvents { get; set; } = true;
    [JsonPropertyName("guardianEvents")] public bool GuardianEvents { get; set; } = true;
}

/// <summary>
/// Launch and IPC settings for the external companion process. Path, working directory and
/// arguments start empty, and nothing in this class fills them in.
/// </summary>
public sealed class UnitySection
{
    [JsonPropertyName("exePath")] public string ExePath { get; set; } = string.Empty;
    [JsonPropertyName("workingDir")] public string WorkingDir { get; set; } = string.Empty;
    /// <summary>
    /// Integer port with no range check, so values outside 0–65535 are kept as written. Its default
    /// sits next to the gateway ports declared in GatewaySection.
    /// </summary>
    [JsonPropertyName("ipcPort")] public int IpcPort { get; set; } = 7890;
    [JsonPropertyName("startArgs")] public string StartArgs { get; set; } = string.Empty;
    /// <summary>IPC 使用命名管道的开关，默认 false。</summary>
    [JsonPropertyName("useNamedPipe")] public bool UseNamedPipe { get; set; }

    /// <summary>
    /// 标记用户是否通过设置面板显式选择过 Unity EXE 路径。
    /// true  = 用户手动选择（不再被自动发现覆盖）。
    /// false = 从未选择过（使用配置里的默认值或自动发现结果）。
    /// </summary>
    [JsonPropertyName("pathUserSelected")] public bool PathUserSelected { get; set; }
}

/// <summary>
/// 桌宠体验类偏好（角色显示、对话、音量、TTS、画质、交互细节等），
/// 与 Unity 端用户设置字段对齐。
/// </summary>
public sealed class UnityUserSettings
{
    /// <summary>
    /// The offsets and TtsEngine have no initializers, so they default to 0. This TtsEngine is an
    /// integer code, whereas VcRouterConfig.TtsEngine is a string name; the two are separate
    /// fields.
    /// </summary>
    [JsonPropertyName("characterOffsetX")] public float CharacterOffsetX { get; set; }
    [JsonPropertyName("characterOffsetY")] public float CharacterOffsetY { get; set; }
    [JsonPropertyName("ttsEngine")] public int TtsEngine { get; set; }
    [JsonPropertyName("showHUD")] public bool ShowHUD { get; set; } = true;
    [JsonPropertyName("showDialogueBubble")] public bool ShowDialogueBubble { get; set; } = true;
    [JsonPropertyName("vsync")] public bool Vsync { get; set; }
    [JsonPropertyName("clickThroughDefault")] public bool ClickThroughDefault { get; set; }
    /// <summary>
    /// WindowOpacity and UiFontScale default to 1f. They are not clamped here, so an out-of-range
    /// value such as 1.5 opacity is stored as given.
    /// </summary>
    [JsonPropertyName("windowOpacity")] public float WindowOpacity { get; set; } = 1f;
    [JsonPropertyName("globalClickThrough")] public bool GlobalClickThrough { get; set; }
    [JsonPropertyName("enableQuietHours")] public bool EnableQuietHours { get; set; }
    [JsonPropertyName("reduceMotion")] public bool ReduceMotion { get; set; }
    [JsonPropertyName("highContrastMode")] public bool HighContrastMode { get; set; }
    [JsonPropertyName("uiFontScale")] public float UiFontScale { get; set; } = 1f;

    // ── Unity 预留字段（v1.6.4 扩充）───────────────
    [JsonPropertyName("characterDisplayName")] public string CharacterDisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Typing speed defaults to 40f. The unit is not stated in this code, so treat it as opaque
    /// when changing the default.
    /// </summary>
    [JsonPropertyName("dialogueTypeSpeed")] public float DialogueTypeSpeed { get; set; } = 40f;
    [JsonPropertyName("characterScale")] public float CharacterScale { get; set; } = 1f;
    [JsonPropertyName("enableIdleBehavior")] public bool EnableIdleBehavior { get; set; } = true;
    [JsonPropertyName("enableBlinking")] public bool EnableBlinking { get; set; } = true;
    [JsonPropertyName("enableLipSync")] public bool EnableLipSync { get; set; } = true;
    [JsonPropertyName("enablePhysics")] public bool EnablePhysics { get; set; } = true;
    /// <summary>
    /// Follow mode is an integer code defaulting to 1. The meaning of each code is not defined in
    /// this class.
    /// </summary>
    [JsonPropertyName("mouseFollowMode")] public int MouseFollowMode { get; set; } = 1;
    [JsonPropertyName("mouseFollowSensitivity")] public float MouseFollowSensitivity { get; set; } = 0.5f;

    // ── Unity 直读字段（v1.6.4 扩充）───────────────
    [JsonPropertyName("volumeMaster")] public float VolumeMaster { get; set; } = 0.8f;
    /// <summary>
    /// The four volume levels default to 0.8, 1.0, 0.6 and 0.3. Unlike the documented 0.0–1.0 range
    /// of VcRouterConfig.TtsVolume, nothing here clamps them.
    /// </summary>
    [JsonPropertyName("volumeVoice")] public float VolumeVoice { get; set; } = 1.0f;
    [JsonPropertyName("volumeSFX")] public float VolumeSFX { get; set; } = 0.6f;
    [JsonPropertyName("volumeBGM")] public float VolumeBGM { get; set; } = 0.3f;
    [JsonPropertyName("ttsSpeechRate")] public float TtsSpeechRate { get; set; } = 1.0f;
    [JsonPropertyName("ttsPitch")] public float TtsPitch { get; set; } = 1.0f;
    /// <summary>
    /// Quality and VFX levels are integer codes defaulting to 2, and the frame cap defaults to 60.
    /// None of these is range-checked here.
    /// </summary>
    [JsonPropertyName("qualityPreset")] public int QualityPreset { get; set; } = 2;
    [JsonPropertyName("vfxLevel")] public int VfxLevel { get; set; } = 2;
    [JsonPropertyName("frameRateCap")] public int FrameRateCap { get; set; } = 60;
    [JsonPropertyName("renderScale")] public float RenderScale { get; set; } = 1.0f;
    [JsonPropertyName("enableDragToMove")] public bool EnableDragToMove { get; set; } = true;
    [JsonPropertyName("maxChatHistory")] public int MaxChatHistory { get; set; } = 100;
    [JsonPropertyName("enableTrayNotifications")] public bool EnableTrayNotifications { get; set; } = true;
    /// <summary>
    /// Quiet-hour bounds are kept as "HH:mm" text and are never parsed here. With the defaults the
    /// start (22:00) is later than the end (08:00), so the default window runs across midnight.
    /// </summary>
    [JsonPropertyName("quietHoursStart")] public string QuietHoursStart { get; set; } = "22:00";
    [JsonPropertyName("quietHoursEnd")] public string QuietHoursEnd { get; set; } = "08:00";
    [JsonPropertyName("saveChatHistoryLocally")] public bool SaveChatHistoryLocally { get; set; } = true;
    /// <summary>
    /// Cache age in days, defaulting to 30. Zero or negative values are not rejected here.
    /// </summary>
    [JsonPropertyName("autoClearCacheDays")] public int AutoClearCacheDays { get; set; } = 30;
    [JsonPropertyName("ttsCustomEndpoint")] public string TtsCustomEndpoint { get; set; } = string.Empty;
}
/// <summary>
/// Primary and fallback chat-backend settings. Backend names, base URLs and model names are free
/// strings with no check against a known list, and EnableFallback defaults to true.
/// </summary>
public sealed class GatewaySection
{
    [JsonPropertyName("openClawPath")] public string OpenClawPath { get; set; } = string.Empty;
    [JsonPropertyName("primaryBackend")] public string PrimaryBackend { get; set; } = "OpenClaw";
    [JsonPropertyName("primaryBaseUrl")] public string PrimaryBaseUrl { get; set; } = "http://127.0.0.1:11435";
    [JsonPropertyName("primaryModel")] public string PrimaryModel { get; set; } = "openclaw";
    [JsonPropertyName("apiKey")] public string ApiKey { get; set; } = string.Empty;
    [JsonPropertyName("enableFallback")] public bool EnableFallback { get; set; } = true;
    [JsonPropertyName("fallbackBackend")] public string FallbackBackend { get; set; } = "Ollama";
    [JsonPropertyName("fallbackBaseUrl")] public string FallbackBaseUrl { get; set; } = "http://127.0.0.1:11434";
    [JsonPropertyName("fallbackModel")] public string FallbackModel { get; set; } = "llama3";
    /// <summary>
    /// Sampling parameters default to temperature 0.75, maxTokens 512 and topP 0.95. None is
    /// bounded in this class, so a negative or zero value passes through unchanged.
    /// </summary>
    [JsonPropertyName("temperature")] public float Temperature { get; set; } = 0.75f;
    [JsonPropertyName("maxTokens")] public int MaxTokens { get; set; } = 512;
    [JsonPropertyName("topP")] public float TopP { get; set; } = 0.95f;
    [JsonPropertyName("maxContextTurns")] public int MaxContextTurns { get; set; } = 20;
    [JsonPropertyName("systemPrompt")] public string SystemPrompt { get; set; } = string.Empty;
    [JsonPropertyName("enableOfficialRelay")] public bool EnableOfficialRelay { get; set; }
    /// <summary>
    /// The default ports are consecutive and distinct from UnitySection.IpcPort. Nothing here
    /// rejects a configuration in which two of these ports are equal.
    /// </summary>
    [JsonPropertyName("webGatewayPort")] public int WebGatewayPort { get; set; } = 7891;
    [JsonPropertyName("wsNotifyPort")] public int WsNotifyPort { get; set; } = 7892;
    /// <summary>
    /// This timeout is a float in seconds, while other timeouts in this file are integer
    /// milliseconds (SemanticTimeoutMs, TtsTimeoutMs). Convert accordingly when moving values
    /// between them.
    /// </summary>
    [JsonPropertyName("requestTimeoutSec")] public float RequestTimeoutSec { get; set; } = 30f;
    [JsonPropertyName("enableKeepAlive")] public bool EnableKeepAlive { get; set; } = true;
}

/// <summary>
/// 全局日志开关（频道开/关）。
/// <para>
/// 各频道布尔开关；通过 <see cref="TtLogChannel.ApplyConfig"/> 应用到频道状态。
/// </para>
/// </summary>
public sealed class LoggingSection
{
    /// <summary>频道 <paramref name="id"/> 的 bool 开关；未识别返回 null。</summary>
    public bool? ToChannelSwitch(TtLogChannelId id) => id switch
    {
        TtLogChannelId.Host => Host,
        TtLogChannelId.Cli => Cli,
        TtLogChannelId.Sprite => Sprite,
        TtLogChannelId.Plugin => Plugin,
        TtLogChannelId.Edition => Edition,
        TtLogChannelId.Interop => Interop,
        TtLogChannelId.Ui => Ui,
        TtLogChannelId.Package => Package,
        _ => null,
    };

    /// <summary>将开关位重新应用到频道状态。</summary>
    public void Apply() => TtLogChannel.ApplyConfig(ToChannelSwitch);

    /// <summary>
    /// Every channel switch defaults to true, so a key missing from the JSON leaves that channel
    /// on. Each property is reached through one arm of ToChannelSwitch. A new channel property also
    /// needs its own arm there, otherwise its id falls to the null case.
    /// </summary>
    [JsonPropertyName("host")] public bool Host { get; set; } = true;
    [JsonPropertyName("cli")] public bool Cli { get; set; } = true;
    [JsonPropertyName("sprite")] public bool Sprite { get; set; } = true;
    [JsonPropertyName("plugin")] public bool Plugin { get; set; } = true;
    [JsonPropertyName("edition")] public bool Edition { get; set; } = true;
    [JsonPropertyName("interop")] public bool Interop { get; set; } = true;
    [JsonPropertyName("ui")] public bool Ui { get; set; } = true;
    [JsonPropertyName("package")] public bool Package { get; set; } = true;

    /// <summary>启动时打印"app started"横幅日志。默认 true。</summary>
    [JsonPropertyName("startupBanner")] public bool StartupBanner { get; set; } = true;
}

/// <summary>
/// 语音交互配置段（v2.0.1）。
/// <para>
/// 持久化语音快捷指令的启用 / 触发模式 / 语言 / PTT 键 / 唤醒词 / 置信度。
/// </para>
/// </summary>
public sealed class VoiceSection
{
    /// <summary>
    /// Voice settings are stored as free strings and numbers. Unlike WtSection, this class does not
    /// repair an unknown TriggerMode or an out-of-range MinConfidence (default 0.5).
    /// </summary>
    [JsonPropertyName("enable")] public bool Enable { get; set; } = true;
    [JsonPropertyName("triggerMode")] public string TriggerMode { get; set; } = "ptt";
    [JsonPropertyName("language")] public string Language { get; set; } = "zh-CN";
    [JsonPropertyName("pttHotkey")] public string PttHotkey { get; set; } = "LeftAlt";
    [JsonPropertyName("wakeword")] public string Wakeword { get; set; } = "菲娅";
    [JsonPropertyName("showInterim")] public bool ShowInterim { get; set; } = true;
    [JsonPropertyName("minConfidence")] public float MinConfidence { get; set; } = 0.5f;

    /// <summary>
    /// 硬起聆听开关（默认关）。为 false 时按软起运行。
    /// </summary>
    [JsonPropertyName("hardStartEnabled")] public bool HardStartEnabled { get; set; }
}

/// <summary>
/// Word Tool 外挂路由器配置段（v1.5.37）。
/// <para>
/// 顶层开关 <see cref="Enabled"/>，
/// 外挂路由 <see cref="RoutePath"/> = "external"（默认）|"internal"；
/// <see cref="FallbackToDialogue"/> = external 不可达时回落气泡提示（默认 true）。
/// </para>
/// </summary>
public sealed class WtSection
{
    /// <summary>
    /// 语音中权限指令自动确认开关。默认 false。
    /// </summary>
    [JsonPropertyName("voiceAutoConfirmMid")] public bool VoiceAutoConfirmMid { get; set; }
    /// <summary>
    /// 托盘侧界面灯动画降速开关。默认 false。
    /// 与 Unity 侧 <see cref="UnityUserSettings.ReduceMotion"/> 独立。
    /// </summary>
    [JsonPropertyName("lightsReduceMotion")] public bool LightsReduceMotion { get; set; }

    /// <summary>
    /// Normalises three fields in place and returns true if at least one was rewritten, false if
    /// all were already valid. For example, RoutePath "Internal", LightsPlacement "hud" and
    /// LightsFailHoldMs 200 become "external", "hud" unchanged and 500, and the call returns true.
    /// The boolean switches are never touched. The properties it reads are declared further down,
    /// which does not affect the result.
    /// </summary>
    public bool ValidateAndRepair()
    {
        // The flag is OR-ed across all three checks with no early return. Every field is therefore
        // repaired in a single call, even after the first one changes.
        bool changed = false;
        // Constant patterns compare case-sensitively, and null matches neither value. So null,
        // "External" and any other string all reset to "external".
        if (RoutePath is not "external" and not "internal") { RoutePath = "external"; changed = true; }
        // The same rule applies to placement: any value other than the exact strings "tray", "hud"
        // or "both", including null, becomes "both".
        if (LightsPlacement is not "tray" and not "hud" and not "both") { LightsPlacement = "both"; changed = true; }
        // Math.Clamp bounds the hold time to 500–5000 ms. For example, 200 becomes 500, 9000
        // becomes 5000, and 1500 is left unchanged.
        int clampedHold = Math.Clamp(LightsFailHoldMs, 500, 5000);
        // Comparing the clamped value with the original keeps an in-range value from setting the
        // changed flag, so a valid configuration returns false.
        if (clampedHold != LightsFailHoldMs) { LightsFailHoldMs = clampedHold; changed = true; }
        return changed;
    }

    /// <summary>顶层开关。默认 true。</summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;

    /// <summary>
    /// 外挂路由路径："external"（默认）|"internal"。
    /// </summary>
    [JsonPropertyName("routePath")] public string RoutePath { get; set; } = "external";

    /// <summary>外挂不可达时回落气泡提示（默认 true）。</summary>
    [JsonPropertyName("fallbackToDialogue")] public bool FallbackToDialogue { get; set; } = true;

    /// <summary>界面灯：启用（默认 true）。</summary>
    [JsonPropertyName("lightsEnabled")] public bool LightsEnabled { get; set; } = true;

    /// <summary>界面灯：待机心跳（默认 true）。</summary>
    [JsonPropertyName("lightsStandbyHeartbeat")] public bool LightsStandbyHeartbeat { get; set; } = true;

    /// <summary>界面灯放置："tray"、"hud"、"both"（默认）。</summary>
    [JsonPropertyName("lightsPlacement")] public string LightsPlacement { get; set; } = "both";

    /// <summary>界面灯失败保持状态时长(ms, min=500 max=5000 default=1500)。</summary>
    [JsonPropertyName("lightsFailHoldMs")] public int LightsFailHoldMs { get; set; } = 1500;
}

/// <summary>
/// 语音快捷指令路由器配置段。
/// </summary>
public sealed class VcRouterConfig
{
    /// <summary>顶层开关。默认 true。</summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;

    /// <summary>L1 置信度阈值。默认 0.55。</summary>
    [JsonPropertyName("confidenceThreshold")] public float ConfidenceThreshold { get; set; } = 0.55f;

    /// <summary>L2 内置模糊匹配开关。默认 true。</summary>
    [JsonPropertyName("l2FallbackEnabled")] public bool L2FallbackEnabled { get; set; } = true;

    /// <summary>
    /// No initializer, so semantic inference defaults to false. Its timeout (800) and direct
    /// threshold (0.85) keep their defaults whether or not it is enabled.
    /// </summary>
    [JsonPropertyName("semanticEnabled")] public bool SemanticEnabled { get; set; }

    /// <summary>L3 语义推理超时毫秒。默认 800ms。</summary>
    [JsonPropertyName("semanticTimeoutMs")] public int SemanticTimeoutMs { get; set; } = 800;

    /// <summary>L3 语义推理直达阈值。默认 0.85。</summary>
    [JsonPropertyName("semanticDirectThreshold")] public float SemanticDirectThreshold { get; set; } = 0.85f;

    /// <summary>确认弹窗开关。默认 true。</summary>
    [JsonPropertyName("confirmBubbleEnabled")] public bool ConfirmBubbleEnabled { get; set; } = true;

    /// <summary>低置信阈值。默认 0.6。</summary>
    [JsonPropertyName("confirmThreshold")] public float ConfirmThreshold { get; set; } = 0.6f;

    /// <summary>弹窗自动确认超时秒。默认 8s。</summary>
    [JsonPropertyName("confirmTimeoutSec")] public int ConfirmTimeoutSec { get; set; } = 8;

    /// <summary>同义词扩展开关。默认 true。</summary>
    [JsonPropertyName("synonymExpansionEnabled")] public bool SynonymExpansionEnabled { get; set; } = true;

    /// <summary>用户自定义同义词组(如 ["开心","高兴","快乐"])。</summary>
    [JsonPropertyName("customSynonymGroups")] public List<SynonymGroup> CustomSynonymGroups { get; set; } = new();

    /// <summary>执行反馈 TTS 开关。默认 false。</summary>
    [JsonPropertyName("ttsFeedbackEnabled")] public bool TtsFeedbackEnabled { get; set; }

    /// <summary>执行反馈 TTS phrase 表。key="emo_happy" value="今天心情真好呀~"。</summary>
    [JsonPropertyName("ttsPhrases")] public Dictionary<string, string> TtsPhrases { get; set; } = new();

    /// <summary>TTS 引擎选择：none|sapi|azure|edge|piper|coqui|gsv|fish。默认 none。</summary>
    [JsonPropertyName("ttsEngine")] public string TtsEngine { get; set; } = "none";

    /// <summary>TTS 语音名。默认 zh-CN-XiaoxiaoNeural。</summary>
    [JsonPropertyName("ttsVoiceName")] public string TtsVoiceName { get; set; } = "zh-CN-XiaoxiaoNeural";

    /// <summary>TTS 朗读速率。默认 1.1。</summary>
    [JsonPropertyName("ttsRate")] public float TtsRate { get; set; } = 1.1f;

    /// <summary>TTS 朗读音量。0.0~1.0。默认 0.85。</summary>
    [JsonPropertyName("ttsVolume")] public float TtsVolume { get; set; } = 0.85f;

    /// <summary>TTS 本机端点 URL。默认 http://127.0.0.1:8080/tts。</summary>
    [JsonPropertyName("ttsLocalEndpoint")] public string TtsLocalEndpoint { get; set; } = "http://127.0.0.1:8080/tts";

    /// <summary>TTS HTTP 请求超时毫秒。默认 3000ms。</summary>
    [JsonPropertyName("ttsTimeoutMs")] public int TtsTimeoutMs { get; set; } = 3000;

    /// <summary>动作组合子开关。默认 false。</summary>
    [JsonPropertyName("actionPlanEnabled")] public bool ActionPlanEnabled { get; set; }

    /// <summary>动作组合步骤间隔毫秒。默认 500ms。</summary>
    [JsonPropertyName("actionPlanStepIntervalMs")] public int ActionPlanStepIntervalMs { get; set; } = 500;

    /// <summary>动作组合等待超时秒。默认 30s。</summary>
    [JsonPropertyName("actionPlanTimeoutSec")] public int ActionPlanTimeoutSec { get; set; } = 30;

    /// <summary>用户自定义动作组合模板。</summary>
    [JsonPropertyName("customActionPlans")] public List<ActionPlanTemplate> CustomActionPlans { get; set; } = new();

    /// <summary>角色 Personality 标识符。默认 brinotro_default。</summary>
    [JsonPropertyName("activePersonality")] public string ActivePersonality { get; set; } = "brinotro_default";

    /// <summary>
    /// Defaults to false, leaving the ActivePersonality identifier above set but not switched on.
    /// </summary>
    [JsonPropertyName("voicePersonalityEnabled")] public bool VoicePersonalityEnabled { get; set; }

    /// <summary>用户自定义 L1 规则。默认空。</summary>
    [JsonPropertyName("customRules")] public List<CustomVcRule> CustomRules { get; set; } = new();
    /// <summary>
    /// The rule-set name is a free string defaulting to "builtin". No check against known rule-set
    /// names happens here.
    /// </summary>
    [JsonPropertyName("activeRuleSet")] public string ActiveRuleSet { get; set; } = "builtin";
}

/// <summary>动作组合的一条步骤。</summary>
public sealed class ActionPlanStep
{
    /// <summary>步骤类型。默认 emotion。</summary>
    [JsonPropertyName("cmdType")] public string CmdType { get; set; } = "emotion";

    /// <summary>动作名。</summary>
    [JsonPropertyName("cmdName")] public string CmdName { get; set; } = string.Empty;

    /// <summary>步骤参数。</summary>
    [JsonPropertyName("param")] public string? Param { get; set; }

    /// <summary>强度 0.0~1.0。默认 1.0。</summary>
    [JsonPropertyName("intensity")] public float Intensity { get; set; } = 1.0f;

    /// <summary>步骤延迟毫秒。</summary>
    [JsonPropertyName("delayMs")] public int DelayMs { get; set; }
}

/// <summary>动作组合模板。</summary>
public sealed class ActionPlanTemplate
{
    /// <summary>模板 ID。</summary>
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;

    /// <summary>可读名。</summary>
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;

    /// <summary>触发词。</summary>
    [JsonPropertyName("triggers")] public string[] Triggers { get; set; } = Array.Empty<string>();

    /// <summary>优先级。默认 300。</summary>
    [JsonPropertyName("priority")] public int Priority { get; set; } = 300;

    /// <summary>步骤有序数组。</summary>
    [JsonPropertyName("steps")] public List<ActionPlanStep> Steps { get; set; } = new();

    /// <summary>模板启用开关。默认 true。</summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;

    /// <summary>执行成功后 TTS 播报文本。</summary>
    [JsonPropertyName("donePhrase")] public string DonePhrase { get; set; } = string.Empty;
}

/// <summary>同义词组：canonical 为规范词，synonyms 为其变体数组。</summary>
public sealed class SynonymGroup
{
    /// <summary>
    /// An empty canonical word and an empty synonym array are the defaults. An explicit JSON null
    /// replaces the array with null, because System.Text.Json assigns null to reference-typed
    /// properties.
    /// </summary>
    [JsonPropertyName("canonical")] public string Canonical { get; set; } = string.Empty;
    [JsonPropertyName("synonyms")] public string[] Synonyms { get; set; } = Array.Empty<string>();
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
}

/// <summary>用户自定义 L1 规则（vcRouter.customRules 元素）。</summary>
public sealed class CustomVcRule
{
    /// <summary>
    /// Defaults give a rule in category "l1" of type "emotion", matching with "contains", at
    /// priority 100. ActionPlanTemplate defaults to priority 300 instead.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("category")] public string Category { get; set; } = "l1";
    [JsonPropertyName("cmdType")] public string CmdType { get; set; } = "emotion";
    [JsonPropertyName("cmdName")] public string CmdName { get; set; } = string.Empty;
    [JsonPropertyName("keywords")] public string[] Keywords { get; set; } = Array.Empty<string>();
    [JsonPropertyName("matchMode")] public string MatchMode { get; set; } = "contains";
    [JsonPropertyName("priority")] public int Priority { get; set; } = 100;
    /// <summary>
    /// Param is nullable and defaults to null, so readers must allow a missing parameter. Keywords
    /// defaults to an empty array rather than null.
    /// </summary>
    [JsonPropertyName("param")] public string? Param { get; set; }
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
}

/// <summary>
/// 内置网络 profile 表（产品 API 基地址 + 授权站点基地址）。
/// </summary>
public static class AuthProfiles
{
    /// <summary>production: 默认生产站点（产品 API + 授权网站）</summary>
    public const string Production = "production";

    /// <summary>compliance-test: 合规测试环境</summary>
    public const string ComplianceTest = "compliance-test";

    /// <summary>development: 开发本机调试（本机 API + 本机 dev server）</summary>
    public const string Development = "development";

    /// <summary>custom: 使用用户手动输入的 URL</summary>
    public const string Custom = "custom";

    /// <summary>Resolve profile name to (backendUrl, authSiteUrl). Falls back to production if unknown.</summary>
    public static (string backendUrl, string authSiteUrl) Resolve(string profile) =>
        _table.TryGetValue(profile, out var v) ? v : _table[Production];

    /// <summary>
    /// Returns the dictionary's own key collection, so the three built-in names are exposed without
    /// copying. Custom is not a key and is never listed. Dictionary enumeration order is not a
    /// contract.
    /// </summary>
    public static IReadOnlyCollection<string> BuiltinNames => _table.Keys;

    /// <summary>
    /// Keys use the default ordinal, case-sensitive comparer. So "Production" or "custom" misses
    /// and Resolve returns the production entry, which is why AuthSection checks for Custom before
    /// calling Resolve. A null profile makes TryGetValue throw ArgumentNullException.
    /// </summary>
    private static readonly Dictionary<string, (string backendUrl, string authSiteUrl)> _table = new()
    {
        [Production]       = ("https://api.product.example",    "https://auth.product.example"),
        [ComplianceTest]   = ("https://api.compliance.example", "https://auth.compliance.example"),
        [Development]      = ("http://localhost:3000",          "http://localhost:3000"),
    };
}

public sealed class AuthSection
{
    /// <summary>
    /// Profile-resolved product API base URL (read-only). Falls back to raw ApiBaseUrl when activeProfile=custom.
    /// </summary>
    [JsonIgnore]
    public string ResolvedBackendUrl =>
        ActiveProfile == AuthProfiles.Custom
            ? ApiBaseUrl.TrimEnd('/')
            : AuthProfiles.Resolve(ActiveProfile).backendUrl;

    /// <summary>
    /// Profile-resolved auth redirect base URL (read-only). Falls back to raw AuthWebsiteBaseUrl when activeProfile=custom.
    /// </summary>
    [JsonIgnore]
    public string ResolvedAuthSiteUrl =>
        ActiveProfile == AuthProfiles.Custom
            ? AuthWebsiteBaseUrl.TrimEnd('/')
            : AuthProfiles.Resolve(ActiveProfile).authSiteUrl;
    /// <summary>
    /// Network profile selector. Values: "production" | "compliance-test" | "development" | "custom".
    /// When not "custom", ApiBaseUrl/AuthWebsiteBaseUrl are ignored and profile URLs are used.
    /// </summary>
    [JsonPropertyName("activeProfile")] public string ActiveProfile { get; set; } = AuthProfiles.Production;
    /// <summary>
    /// 产品 API 基地址。
    /// <para>生产默认 https://api.product.example；本机调试改 http://localhost:3000。</para>
    /// </summary>
    [JsonPropertyName("apiBaseUrl")] public string ApiBaseUrl { get; set; } = "https://api.product.example";

    /// <summary>
    /// 授权站点基地址（独立于 <see cref="ApiBaseUrl"/>）。
    /// <para>生产默认 https://auth.product.example。</para>
    /// </summary>
    [JsonPropertyName("authWebsiteBaseUrl")] public string AuthWebsiteBaseUrl { get; set; } = "https://auth.product.example";

    /// <summary>
    /// Signing settings: UseRs256 defaults to false, RsaPublicKeyPem starts empty and RsaKeyId
    /// holds a key identifier string. None of these fields feeds the URL resolution above.
    /// </summary>
    [JsonPropertyName("hmacSecret")] public string HmacSecret { get; set; } = "dev_hmac_secret_change_in_prod";
    [JsonPropertyName("useRs256")] public bool UseRs256 { get; set; } = false;
    [JsonPropertyName("rsaPublicKeyPem")] public string RsaPublicKeyPem { get; set; } = string.Empty;
    [JsonPropertyName("rsaKeyId")] public string RsaKeyId { get; set; } = "brinotro-license-key-1";
}

/// <summary>
/// LFV 配置段（授权指纹校验阈值与宽限期警示）。
/// </summary>
public sealed class LfvSection
{
    /// <summary>顶层总开关（默认 true）</summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    /// <summary>诊断日志开关（默认 false）。</summary>
    [JsonPropertyName("diagnosticLogging")] public bool DiagnosticLogging { get; set; }
    /// <summary>指纹度量 passthrough 阈值（默认 0.75）</summary>
    [JsonPropertyName("fpPassThreshold")] public double FpPassThreshold { get; set; } = 0.75;
    /// <summary>指纹度量 drift 下限（默认 0.60）</summary>
    [JsonPropertyName("fpDriftThreshold")] public double FpDriftThreshold { get; set; } = 0.60;
    /// <summary>宽限期警示阈值（剩余天数，默认 7）</summary>
    [JsonPropertyName("graceWarnDays")] public int GraceWarnDays { get; set; } = 7;
}
