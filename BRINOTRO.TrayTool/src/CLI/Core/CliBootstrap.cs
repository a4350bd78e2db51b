using BRINOTRO.TrayTool.CLI.Capabilities;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Interop;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.CLI.Core;

/// <summary>
/// CLI 启动注册：把 CLI/Capabilities 的全部命令入口登记进 CliCommandRegistry（只做一次）。
/// 托盘入口注入交互确认提供者；--mcp-serve 等无界面入口沿用默认 AutoConfirmProvider。
/// </summary>
public static class CliBootstrap
{
    private static int _done;

    /// <summary>无界面入口：appVersion 为 null 时取 BuildInfo.Version（仅用于启动日志）。</summary>
    public static void Initialize(string? appVersion)
    {
        if (Interlocked.Exchange(ref _done, 1) == 1) return;
        CliCommandRegistry.Instance.RegisterAll(CreateCapabilities());
        Logger.Info($"[CliBootstrap] v{appVersion ?? BuildInfo.Version} 已注册 {CliCommandRegistry.Instance.Count} 条命令", nameof(Initialize));
    }

    /// <summary>托盘入口：先替换安全门的确认提供者，再注册命令。</summary>
    public static void Initialize(ICliConfirmProvider confirmProvider)
    {
        CliCommandRegistry.Instance.SecurityGate.SetConfirmProvider(confirmProvider);
        Initialize(appVersion: null);
    }

    private static IEnumerable<ICliCapability> CreateCapabilities() => new ICliCapability[]
    {
        new StatusCommand(),
        new ConfigGetCommand(), new ConfigSetCommand(), new ConfigTemplateCommand(), new ConfigAutoStartCommand(), new ConfigLangCommand(),
        new UiShowCommand(), new UiHideCommand(), new UiToggleCommand(), new UiEmotionCommand(), new UiSkinCommand(),
        new UiVolumeCommand(), new UiMuteCommand(), new UiUnmuteCommand(), new UiModeCommand(), new UiModeGetCommand(),
        new HotkeyListCommand(), new HotkeyGetCommand(), new HotkeySetCommand(),
        new DiagReportCommand(), new DiagAuditCommand(), new DiagCommandsCommand(), new DiagLogLevelCommand(), new DiagWorkflowCommand(),
        new GatewayStatusCommand(), new GatewayReloadCommand(),
        new WtEnableCommand(), new WtDisableCommand(), new WtStatusCommand(), new WtTriggerCommand(), new WtExecCommand(),
        new AgentRunCommand(), new AgentStatusCommand(), new AgentCancelCommand(),
        new WorkflowRunCommand(), new WorkflowPlanCommand(), new WorkflowStatusCommand(), new WorkflowListCommand(),
        new WorkflowShowCommand(), new WorkflowResumeCommand(), new WorkflowCancelCommand(),
        new WorkflowExportCommand(), new WorkflowImportCommand(),
        new McpStatusCommand(), new McpToolsCommand(), new McpConnectCommand(), new McpDisconnectCommand(),
        new McpTokenListCommand(), new McpTokenIssueCommand(), new McpTokenRevokeCommand(),
        new TtnetStatusCommand(), new TtnetPeersCommand(), new TtnetScanCommand(), new TtnetConnectCommand(), new TtnetDisconnectCommand(),
        new PluginListCommand(), new PluginInfoCommand(), new PluginOnCommand(), new PluginOffCommand(),
        new PluginOpenCommand(), new PluginConfigCommand(), new PluginActionCommand(),
        new PluginCenterOpenCommand(), new LibraryListCommand(), new LibraryOpenCommand(), new SpriteOpenCommand(),
        new CompanionListCommand(), new CompanionRunCommand(),
        new AliasListCommand(), new AliasShowCommand(), new AliasAddCommand(), new AliasRemoveCommand(), new AliasRunCommand(),
        new BatchCommand(),
    };
}
