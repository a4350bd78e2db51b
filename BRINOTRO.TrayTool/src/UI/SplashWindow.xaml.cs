/*
 * Shows a splash window that closes itself after four seconds through a DispatcherTimer, or
 * earlier when CloseSplash is called from any thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BRINOTRO.TrayTool.UI;

public partial class SplashWindow : Window
{
    private readonly DispatcherTimer _autoCloseTimer;

    public SplashWindow()
    {
        InitializeComponent();

        // 设置版本号
        VersionLabel.Text = "v2.1.5.0";

        // 4 秒后自动关闭
        _autoCloseTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(4),
        };
        _autoCloseTimer.Tick += (_, _) => CloseSplash();
        _autoCloseTimer.Start();
    }

    /// <summary>
    /// 关闭开机画面（支持从任意线程调用）。
    /// </summary>
    public void CloseSplash()
    {
        // 确保在 UI 线程上执行（Dispatcher.CheckAccess() 必须为 true）
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(CloseSplash);
            return;
        }

        // Stopping the timer keeps it from firing again, and the IsVisible check makes a later
        // call, from the timer or a caller, do nothing once the window has closed.
        _autoCloseTimer.Stop();
        if (IsVisible)
            Close();
    }
}
