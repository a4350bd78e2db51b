namespace BRINOTRO.TrayTool.Plugins.CubitBar;

/// <summary>
/// Cubit.bar 的 IPlugin 适配器 — 桥接 CubitBarPlugin 与 IPlugin 接口。
/// </summary>
internal sealed class CubitBarPluginAdapter : IPlugin
{
    /// <summary>
    /// Stateless adapter; every member forwards to the CubitBarPlugin singleton, so both share
    /// activation state.
    /// </summary>
    public static readonly CubitBarPluginAdapter Instance = new();
    private CubitBarPluginAdapter() { }

    public bool IsActivated => CubitBarPlugin.Instance.IsActivated;

    public Task ActivateAsync() => CubitBarPlugin.Instance.ActivateAsync();
    public Task DeactivateAsync() => CubitBarPlugin.Instance.DeactivateAsync();
    public void OpenWindow() => CubitBarPlugin.Instance.OpenWindow();
}
