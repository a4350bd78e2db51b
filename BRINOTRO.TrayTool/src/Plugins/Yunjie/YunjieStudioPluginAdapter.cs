/*
 * A stateless singleton that exposes the plugin to the host through the plugin, configuration,
 * status and quick-action interfaces. Every member forwards to YunjieStudioPlugin.Instance, so
 * activation state and the window live there.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Plugins.Yunjie;

/// <summary>IPlugin + IPluginConfigurable + IPluginStatusProvider 适配器</summary>

internal sealed class YunjieStudioPluginAdapter
: IPlugin, IPluginConfigurable, IPluginStatusProvider, IPluginQuickActions
{
    public static readonly YunjieStudioPluginAdapter Instance = new();

    private YunjieStudioPluginAdapter() { }

    public bool IsActivated => YunjieStudioPlugin.Instance.IsActivated;
    public async Task ActivateAsync() => await YunjieStudioPlugin.Instance.ActivateAsync();
    public async Task DeactivateAsync() => await YunjieStudioPlugin.Instance.DeactivateAsync();
    public void OpenWindow() => YunjieStudioPlugin.Instance.OpenWindow();

    /// <summary>
    /// The host may open configuration while the plugin is running.
    /// </summary>
    public bool CanConfigureWhileActive => true;
    public void OpenConfigWindow()
        => YunjieStudioPlugin.Instance.OpenConfigWindow();

    public string? GetStatusSummary() => YunjieStudioPlugin.Instance.GetStatusSummary();
    public IReadOnlyList<string> GetStatusDetails()
        => YunjieStudioPlugin.Instance.GetStatusDetails();

    /// <summary>
    /// A new list is returned per call. The IsEnabled delegates read the activation state each time
    /// they are called. The harvest-folder action passes no IsEnabled, and OpenHarvestFolder itself
    /// does not check activation.
    /// </summary>
    public IReadOnlyList<PluginQuickAction> GetQuickActions() => new[]
    {
        new PluginQuickAction("打开蕴藉主轴", "✍",
            () => YunjieStudioPlugin.Instance.OpenWindow(),
            IsEnabled: () => YunjieStudioPlugin.Instance.IsActivated),
        new PluginQuickAction("打开成果库目录", "⤓",
            () => YunjieStudioPlugin.Instance.OpenHarvestFolder()),
        new PluginQuickAction("刷新会话与云端书目", "⟳",
            () => YunjieStudioPlugin.Instance.RequestRefresh(),
            IsEnabled: () => YunjieStudioPlugin.Instance.IsActivated),
    };
}
