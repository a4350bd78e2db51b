using System.Windows;
using System.Windows.Controls;
using BRINOTRO.TrayTool.Config;

namespace BRINOTRO.TrayTool.Plugins.WtModule;

/// <summary>WT 语音总控配置窗：自动装载、指令通路、心跳灯与自动确认，保存到主配置的 wt 段。</summary>
public sealed class WtConfigWindow : Window
{
    public WtConfigWindow()
    {
        // The checkbox helper adds each box to the panel as it is created, so the order of the Box
        // calls is the order on screen.
        Title = "WT 语音总控 · 配置"; Width = 420; SizeToContent = SizeToContent.Height;
        var wt = ConfigurationManager.Instance.Current.Wt;
        var panel = new StackPanel { Margin = new Thickness(12) };
        CheckBox Box(string text, bool value) { var c = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 3, 0, 3) }; panel.Children.Add(c); return c; }
        var enabled = Box("启动时自动装载", wt.Enabled);
        // Checked only when RoutePath is exactly "internal". Any other stored value shows as
        // unchecked and is written back as "external" on save.
        var route = Box("指令走内部通路（否则外部 Agent）", wt.RoutePath == "internal");
        var heartbeat = Box("待命心跳灯", wt.LightsStandbyHeartbeat);
        var autoMid = Box("语音中权限指令自动确认", wt.VoiceAutoConfirmMid);
        var reduce = Box("灯动画降速", wt.LightsReduceMotion);
        var save = new Button { Content = "保存", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(0, 10, 0, 0) };
        save.Click += async (_, _) =>
        {
            wt.Enabled = enabled.IsChecked == true;
            wt.RoutePath = route.IsChecked == true ? "internal" : "external";
            wt.LightsStandbyHeartbeat = heartbeat.IsChecked == true;
            wt.VoiceAutoConfirmMid = autoMid.IsChecked == true;
            wt.LightsReduceMotion = reduce.IsChecked == true;
            // Repair runs after the checkbox values are copied in and before saving, so the saved
            // wt section is the repaired one.
            wt.ValidateAndRepair();
            await ConfigurationManager.Instance.SaveAsync();
            Close();
        };
        panel.Children.Add(save);
        Content = panel;
    }
}
