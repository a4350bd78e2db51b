using System;
using System.Windows;
using System.Windows.Interop;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.UI
{
    /// <summary>
    /// 为无边框透明 Window 注入系统原生阴影（DWM）。
    ///
    /// 背景：
    ///   WindowChrome + AllowsTransparency=True 的组合会剥离 WPF 原生阴影。
    ///   本工具复用 Win32Api 的 Dwm* P/Invoke 恢复阴影。
    ///
    /// 工作原理：
    ///   1. DwmExtendFrameIntoClientArea：将 DWM 框架延伸到客户区（cyBottomHeight=1）
    ///   2. DwmSetWindowAttribute（DWMWA_TRANSITIONS_FORCEDISABLED=3）：
    ///      禁用 DWM 窗口过渡动画
    ///
    /// 使用方式（在 Window 构造函数或 SourceInitialized 事件中）：
    ///
    /// <code>
    /// this.SourceInitialized += (s, e) => WindowShadow.Apply(this);
    /// </code>
    /// </summary>
    internal static class WindowShadow
    {
        /// <summary>
        /// 对指定 Window 应用 DWM 阴影。
        /// 必须在 HWND 就绪后调用（SourceInitialized 或 Loaded 之后）。
        /// </summary>
        internal static void Apply(Window window)
        {
            // A shadow is decoration, so every failure is logged and the window still shows.
            try
            {
                // 检查 DWM 是否可用
                if (!Win32Api.DwmIsCompositionEnabled())
                {
                    Logger.Info(
                        $"[WindowShadow] DWM 不可用，跳过（{window.GetType().Name}）",
                        nameof(Apply));
                    return;
                }

                var hwnd = new WindowInteropHelper(window).Handle;
                // The handle is zero before SourceInitialized; calling then only logs and does
                // nothing.
                if (hwnd == IntPtr.Zero)
                {
                    Logger.Warning(
                        $"[WindowShadow] HWND 为零，无法设置（{window.GetType().Name}）",
                        nameof(Apply));
                    return;
                }

                // ① 扩展 DWM 框架到客户区：cyBottomHeight=1 触发 DWM 阴影绘制
                //    上/左/右不扩展，仅底部 1px
                var margins = new Win32Api.MARGINS
                {
                    cyBottomHeight = 1   // 最小化影响：上/左/右边框不被遮挡
                };

                // Extending the frame by one bottom pixel is enough for DWM to treat the window as
                // framed and draw its shadow.
                int hrShadow = Win32Api.DwmExtendFrameIntoClientArea(hwnd, ref margins);
                // A negative HRESULT means failure; the transition step below still runs.
                if (hrShadow < 0)
                {
                    Logger.Warning(
                        $"[WindowShadow] DwmExtendFrameIntoClientArea 失败 HRESULT=0x{hrShadow:X8}（{window.GetType().Name}）",
                        nameof(Apply));
                }
                else
                {
                    Logger.Info(
                        $"[WindowShadow] DWM 阴影已激活（{window.GetType().Name}）",
                        nameof(Apply));
                }

                // ② 抑制 DWM 过渡动画
                //    DWMWA_TRANSITIONS_FORCEDISABLED = 3，value=1 表示抑制过渡
                const uint DWMWA_TRANSITIONS_FORCEDISABLED = 3u;
                // DwmSetWindowAttribute reads this as a 4 byte BOOL, and the size argument below
                // must match it.
                int disableTransitions = 1;

                int hrTransitions = Win32Api.DwmSetWindowAttribute(
                    hwnd,
                    DWMWA_TRANSITIONS_FORCEDISABLED,
                    ref disableTransitions,
                    (uint)System.Runtime.InteropServices.Marshal.SizeOf<int>());

                if (hrTransitions < 0)
                {
                    Logger.Warning(
                        $"[WindowShadow] DwmSetWindowAttribute 失败 HRESULT=0x{hrTransitions:X8}（{window.GetType().Name}）",
                        nameof(Apply));
                }
                else
                {
                    Logger.Info(
                        $"[WindowShadow] DWM 过渡动画已抑制（{window.GetType().Name}）",
                        nameof(Apply));
                }
            }
            catch (Exception ex)
            {
                // 阴影是非关键功能，任何异常只记录 Warning，不影响应用运行
                Logger.Warning(
                    $"[WindowShadow] 异常（{window.GetType().Name}）: {ex.Message}",
                    nameof(Apply));
            }
        }
    }
}
