// TrayConfig.cs — 配置模型与配置模板

using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Gateway;
using BRINOTRO.TrayTool.Connectors;
using BRINOTRO.TrayTool.Connectors.Sap;

namespace BRINOTRO.TrayTool.Config;

/// <summary>
/// 托盘工具顶层配置模型
/// </summary>
public sealed class TrayConfig
{
    /// <summary>
    /// Used when the JSON has no version property. At "2.6", MigrateIfNeeded skips every 1.x step
    /// and runs each step from 2.7 up to 3.4 on the loaded object.
    /// </summary>
    [JsonPropertyName("version")] public string Version { get; set; } = "2.6";

    [JsonPropertyName("general")]  public General  General  { get; set; } = new();
    [JsonPropertyName("trayIcon")] public TrayIcon TrayIcon { get; set; } = new();
    [JsonPropertyName("hotkeys")]  public Hotkeys  Hotkeys  { get; set; } = new();
    [JsonPropertyName("guardian")] public Guardian Guardian { get; set; } = new();
    [JsonPropertyName("notifications")] public Notifications Notifications { get; set; } = new();
    [JsonPropertyName("unity")]    public UnitySection Unity { get; set; } = new();
    [JsonPropertyName("unityUserSettings")] public UnityUserSettings UnityUserSettings { get; set; } = new();
    [JsonPropertyName("gateway")]  public GatewaySection Gateway { get; set; } = new();
    [JsonPropertyName("auth")]     public AuthSection Auth { get; set; } = new();
    [JsonPropertyName("lfv")]      public LfvSection Lfv { get; set; } = new();
    [JsonPropertyName("voice")]    public VoiceSection Voice { get; set; } = new();
    /// <summary>
    /// Sections declared nullable stay null when absent from the file. MigrateIfNeeded fills only
    /// Clawx, SpryClawX and Connectors, so readers of Agent, Rpa, Router and FoxBridge have to
    /// accept null.
    /// </summary>
    [JsonPropertyName("agent")]    public AgentConfig? Agent { get; set; }
    [JsonPropertyName("rpa")]      public RpaConfig? Rpa { get; set; }
    [JsonPropertyName("logging")]  public LoggingSection Logging { get; set; } = new();
    [JsonPropertyName("vcRouter")] public VcRouterConfig VcRouter { get; set; } = new();
    [JsonPropertyName("wt")]      public WtSection Wt { get; set; } = new();
    [JsonPropertyName("router")]   public RouterSection? Router { get; set; }
    [JsonPropertyName("connectors")] public ConnectorsConfig? Connectors { get; set; }
    [JsonPropertyName("clawx")] public ClawxConfig? Clawx { get; set; }
    [JsonPropertyName("foxBridge")] public BRINOTRO.TrayTool.FoxBridge.FoxBridgeConfig? FoxBridge { get; set; }
    [JsonPropertyName("spryClawX")] public BRINOTRO.TrayTool.SpryClaw.Config.SpryClawXConfig? SpryClawX { get; set; }
    /// <summary>
    /// Built through CompanionsSection.Default() rather than new(), and normalized again by
    /// Validate on every load, import and update.
    /// </summary>
    [JsonPropertyName("companions")] public CompanionsSection Companions { get; set; } = CompanionsSection.Default();
    [JsonPropertyName("cohortSync")] public CohortSyncConfig CohortSync { get; set; } = new();
}

/// <summary>常规设置</summary>
public sealed class General
{
    /// <summary>
    /// ApplyTemplateAsync keeps the stored value, while ResetToDefaultAsync takes the template's
    /// value. SetAutoStart changes only the registry, not this flag.
    /// </summary>
    [JsonPropertyName("autoStart")]    public bool AutoStart { get; set; }
    /// <summary>
    /// Validate accepts only auto, zh-CN, en-US and ja-JP, case-sensitive; any other value becomes
    /// auto.
    /// </summary>
    [JsonPropertyName("language")]     public string Language { get; set; } = "auto";
    [JsonPropertyName("checkUpdates")] public bool CheckUpdates { get; set; } = true;
    /// <summary>
    /// A file without this key deserializes to false.
    /// </summary>
    [JsonPropertyName("isDevMode")]    public bool IsDevMode { get; set; } = false;
    /// <summary>
    /// Must be a key of ConfigTemplates.All, or Validate resets it to standard.
    /// </summary>
    [JsonPropertyName("template")]     public string Template { get; set; } = "standard";
    [JsonPropertyName("logLevel")]     public string LogLevel { get; set; } = "Info";
    [JsonPropertyName("uiMode")]       public string UiMode { get; set; } = "professional";
}

/// <summary>托盘图标</summary>
public sealed class TrayIcon
{
    [JsonPropertyName("animated")]        public bool Animated { get; set; } = true;
    [JsonPropertyName("showTooltip")]     public bool ShowTooltip { get; set; } = true;
    [JsonPropertyName("leftClickAction")] public string LeftClickAction { get; set; } = "toggle";
}
