/*
 * Holds a process-wide choice between the external and internal routes and forwards each voice
 * text to whichever is active, logging a truncated copy first. SetActivePath refuses the internal
 * route while it reports itself unavailable, and Resolve checks availability again on every call.
 * While the internal route is unavailable, text therefore always reaches the external one.
 */
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.CLI.Core;

/// <summary>
/// Wt 语音指令路由器 — 路由引擎。
/// 目前只有外部 CLI 通路；AgenticAi 内部代理通路为预留骨架。
///
/// 本类只是透传代理：把文本完整交给当前通路处理，自身不做匹配。
///
/// 用法：
///   var outcome = await WtVoiceRouter.Instance.RouteVoiceTextAsync(text);
///   if (outcome.Kind == WtRouteKind.NoMatch) → 降级处理
/// </summary>
public sealed class WtVoiceRouter
{
    private const string Tag = "[WtVoiceRouter]";

    private static readonly Lazy<WtVoiceRouter> _lazy = new(() => new WtVoiceRouter());
    public static WtVoiceRouter Instance => _lazy.Value;
    private WtVoiceRouter() { }

    private readonly ExternalCliRoute _external = new();
    private readonly InternalAgentRoute _internal = new();
    /// <summary>
    /// Volatile, so a switch made on one thread is seen by routing calls on other threads.
    /// </summary>
    private volatile WtRoutePath _active = WtRoutePath.ExternalCli;

    /// <summary>当前激活的通路</summary>
    public WtRoutePath ActivePath => _active;

    /// <summary>切换激活通路</summary>
    public void SetActivePath(WtRoutePath path)
    {
        if (path == WtRoutePath.InternalAgent && !_internal.IsAvailable)
        {
            Logger.Warning($"{Tag} 内部通路未接通，保持外部通路");
            _active = WtRoutePath.ExternalCli;
            return;
        }
        _active = path;
        Logger.Info($"{Tag} 激活通路 → {path}");
    }

    /// <summary>解析当前通路实例</summary>
    private IWtCommandRoute Resolve()
    {
        if (_active == WtRoutePath.InternalAgent && _internal.IsAvailable)
            return _internal;
        return _external;
    }

    /// <summary>
    /// 语音文本路由入口 — 透传到当前通路。
    /// </summary>
    public async Task<WtRouteOutcome> RouteVoiceTextAsync(string text,
        bool assumeYes = false, bool dryRun = false, CancellationToken ct = default)
    {
        var route = Resolve();
        Logger.Info($"{Tag} 路由文本（通路={route.Path}）：\"{Trunc(text)}\"");
        return await route.HandleAsync(text, assumeYes, dryRun, ct);
    }

    /// <summary>
    /// Example: a 40-character text logs its first 30 characters plus "…"; null or empty text logs
    /// nothing between the quotes.
    /// </summary>
    private static string Trunc(string? s, int max = 30)
        => string.IsNullOrEmpty(s) ? string.Empty : (s.Length <= max ? s : s[..max] + "…");
}
