/*
 * Presents the singleton ZalladorAtlasPlugin to the host through its plugin, configuration,
 * status, quick-action and CLI capability contracts. Activation, windows and status calls all
 * forward to ZalladorAtlasPlugin.Instance, so this adapter holds no state of its own. Each
 * forwarding call reads that instance when it runs.
 */
using BRINOTRO.TrayTool.CLI.Contracts;

namespace BRINOTRO.TrayTool.Plugins.Zallador;

/// <summary>将 <see cref="ZalladorAtlasPlugin"/> 适配为 BRINOTRO 插件合约。</summary>
internal sealed class ZalladorAtlasPluginAdapter : IPlugin, IPluginConfigurable, IPluginStatusProvider, IPluginQuickActions, IPluginCapabilityProvider
{
    public static readonly ZalladorAtlasPluginAdapter Instance = new();

    private ZalladorAtlasPluginAdapter() { }

    public bool IsActivated => ZalladorAtlasPlugin.Instance.IsActivated;

    public Task ActivateAsync() => ZalladorAtlasPlugin.Instance.ActivateAsync();

    public Task DeactivateAsync() => ZalladorAtlasPlugin.Instance.DeactivateAsync();

    public void OpenWindow() => ZalladorAtlasPlugin.Instance.OpenWindow();

    /// <summary>
    /// Returning true tells the host the config window may open while the plugin is active;
    /// OpenConfigWindow does no check of its own.
    /// </summary>
    public bool CanConfigureWhileActive => true;

    public void OpenConfigWindow() => ZalladorAtlasPlugin.Instance.OpenConfigWindow();

    public string GetStatusSummary() => ZalladorAtlasPlugin.Instance.GetStatusSummary();

    public IReadOnlyList<string> GetStatusDetails() => ZalladorAtlasPlugin.Instance.GetStatusDetails();

    public IReadOnlyList<PluginQuickAction> GetQuickActions()
    {
        // Only the first action passes a second delegate, tying it to IsActivated; the folder and
        // log actions pass no such condition. Each lambda reads the plugin instance when it is
        // invoked, not when this array is built.
        return new[]
        {
            new PluginQuickAction("打开寰舆台", "◈", () => ZalladorAtlasPlugin.Instance.OpenWindow(), () => ZalladorAtlasPlugin.Instance.IsActivated),
            new PluginQuickAction("打开故事库目录", "⤓", () => ZalladorAtlasPlugin.Instance.OpenStoryFolder()),
            new PluginQuickAction("打开诊断日志", "◫", () => ZalladorAtlasPlugin.Instance.OpenLogFolder()),
        };
    }

    public string CapabilityNamespace => "zallador";

    /// <summary>The 13 zallador.* CLI commands, bound while the plugin is Active.</summary>
    public IReadOnlyList<ICliCapability> GetCapabilities() => new ICliCapability[]
    {
        new Cli.ZalladorOpenCommand(), new Cli.ZalladorSessionCommand(), new Cli.ZalladorSessionClearCommand(),
        new Cli.ZalladorStatusCommand(), new Cli.ZalladorWhereCommand(), new Cli.ZalladorNearbyCommand(),
        new Cli.ZalladorHarvestCommand(), new Cli.ZalladorPlayCommand(), new Cli.ZalladorPauseCommand(),
        new Cli.ZalladorStopCommand(), new Cli.ZalladorTemplateCommand(), new Cli.ZalladorViewCommand(),
        new Cli.ZalladorSelfTestCommand(),
    };
}
