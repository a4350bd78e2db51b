using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BRINOTRO.TrayTool.Plugins.CubitBar.UI;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Services;

// ════════════════════════════════════════════════════════════════
//  CubitBarStandaloneCoordinator — v2.1.3 独立运行协调器
//
//  核心设计：
//  CubitWebView 隶属于 CubitBarWindow（Overlay）的 VisualTree。
//  TrayTool 退出会级联杀死 WebView2 对象，视频停、游戏断。
//  因此采用"独立运行模式"：
//   ① 退出前显示确认弹窗，用户同意后保持 Cubit.bar 窗口存活
//   ② Cubit.bar 窗口关闭时再 Shutdown 进程
// ════════════════════════════════════════════════════════════════

/// <summary>
/// v2.1.3 独立运行协调器（进程级单例）。
/// 解决 CW 在 TrayTool 退出时被级联杀死的问题。
/// </summary>
internal sealed class CubitBarStandaloneCoordinator
{
    /// <summary>
    /// The default Lazy mode is thread-safe, so only one coordinator is ever built.
    /// </summary>
    private static readonly Lazy<CubitBarStandaloneCoordinator> _inst =
        new(() => new CubitBarStandaloneCoordinator());

    public static CubitBarStandaloneCoordinator Instance => _inst.Value;

    /// <summary>是否处于独立运行模式（CW 存活，TrayTool 已退出）。</summary>
    public bool IsStandaloneActive => _standaloneActive;

    private volatile bool _standaloneActive;
    private CubitBarWindow? _trackedWindow;

    private CubitBarStandaloneCoordinator() { }

    // ── 公开 API ─────────────────────────────────────────────────

    /// <summary>
    /// TrayTool 请求退出前调用。
    /// 若 CW 可见 → 弹确认 → 用户同意时返回 true。
    /// 若 CW 不可见或用户拒绝 → 返回 false（正常退出流程）。
    /// </summary>
    public async Task<bool> RequestStandaloneAsync(CubitBarWindow? window)
    {
        // With no visible window nobody is asked, and the caller continues its normal exit.
        if (window is null || !window.IsVisible)
        {
            CubitBarLogger.Standalone.Debug("Cubit.bar 窗口不可见，跳过独立运行询问");
            return false;
        }

        bool userConfirmed = false;

        // The message box must run on the window's dispatcher thread. userConfirmed is read only
        // after this await completes.
        await window.Dispatcher.InvokeAsync(() =>
        {
            // Yes is the default button, so pressing Enter keeps Cubit.bar running.
            MessageBoxResult result = MessageBox.Show(
                "TrayTool 即将关闭。\n\n" +
                "是否保持 Cubit.bar 继续独立运行？\n" +
                "（关闭 Cubit.bar 窗口时，程序将完全退出）",
                "Cubit.bar 独立运行",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.Yes);

            userConfirmed = (result == MessageBoxResult.Yes);
        });

        if (!userConfirmed)
        {
            CubitBarLogger.Standalone.Info("用户选择不保持独立运行，正常关闭");
            return false;
        }

        _standaloneActive = true;
        _trackedWindow = window;

        // 监听 Cubit.bar 窗口关闭事件
        window.Closed += OnCubitBarWindowClosed;

        // 更新 Cubit.bar 状态文本
        window.SetStatus("TrayTool 已断开 · 独立运行中");

        CubitBarLogger.Standalone.Info(
            "独立运行模式已激活，等待 Cubit.bar 窗口关闭");

        return true;
    }

    /// <summary>
    /// 当 Cubit.bar 窗口关闭时，结束独立运行并退出进程。
    /// </summary>
    private void OnCubitBarWindowClosed(object? sender, EventArgs e)
    {
        // In normal mode, closing the window must not shut the application down.
        if (!_standaloneActive) return;

        CubitBarLogger.Standalone.Info(
            "Cubit.bar 窗口已关闭，触发进程退出");

        // 解绑以避免重入
        if (_trackedWindow is not null)
            _trackedWindow.Closed -= OnCubitBarWindowClosed;

        _trackedWindow = null;
        _standaloneActive = false;

        // 在 UI 线程 Shutdown
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            Logger.Info("[App] Cubit.bar 独立运行结束，进程退出", "OnCubitBarWindowClosed");
            // Shutdown is posted through the dispatcher instead of being called inside the Closed
            // handler, and it exits with code 0.
            Application.Current?.Shutdown(exitCode: 0);
        });
    }

    /// <summary>重置状态（插件重新初始化时调用）。</summary>
    public void Reset()
    {
        // This clears the flag and detaches the handler but leaves the window open.
        _standaloneActive = false;
        if (_trackedWindow is not null)
        {
            _trackedWindow.Closed -= OnCubitBarWindowClosed;
            _trackedWindow = null;
        }
    }
}
