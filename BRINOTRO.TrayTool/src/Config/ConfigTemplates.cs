using System.Collections.Generic;

namespace BRINOTRO.TrayTool.Config;

/// <summary>
/// 预设配置模板 — 适应不同使用场景。
/// </summary>
public static class ConfigTemplates
{
    /// <summary>标准模板：托盘动画，通知开启，Guardian 监护</summary>
    public static TrayConfig Standard() => new()
    {
        General = new General { Template = "standard", AutoStart = false },
        TrayIcon = new TrayIcon { Animated = true, ShowTooltip = true },
        Hotkeys = new Hotkeys { Enabled = true },
        Guardian = new Guardian { Enabled = true, AutoLaunchUnity = false, RestartOnNormalExit = false },
        Notifications = new Notifications { Enabled = true, AffectionEvents = true, GuardianEvents = true },
    };

    /// <summary>极简模板：后台静默，关闭通知，Guardian 轻量监护</summary>
    public static TrayConfig Minimal() => new()
    {
        General = new General { Template = "minimal" },
        TrayIcon = new TrayIcon { Animated = false, ShowTooltip = false },
        Hotkeys = new Hotkeys { Enabled = true },
        Guardian = new Guardian { Enabled = true, HeartbeatIntervalSec = 10 },
        Notifications = new Notifications { Enabled = false },
    };

    /// <summary>办公模板：开机自启，老板键开启</summary>
    public static TrayConfig Office() => new()
    {
        General = new General { Template = "office", AutoStart = true },
        TrayIcon = new TrayIcon { Animated = false },
        Hotkeys = new Hotkeys { Enabled = true, BossKey = "Ctrl+Alt+F" },
        Guardian = new Guardian { Enabled = true },
        Notifications = new Notifications { Enabled = false },
    };

    /// <summary>演示模板：关闭热键和通知</summary>
    public static TrayConfig Presentation() => new()
    {
        General = new General { Template = "presentation" },
        TrayIcon = new TrayIcon { Animated = true },
        Hotkeys = new Hotkeys { Enabled = false },
        Guardian = new Guardian { Enabled = true },
        Notifications = new Notifications { Enabled = false },
    };

    /// <summary>开发模板：详细日志，全部功能开启</summary>
    public static TrayConfig Developer() => new()
    {
        General = new General { Template = "developer", LogLevel = "Debug" },
        TrayIcon = new TrayIcon { Animated = true },
        Hotkeys = new Hotkeys { Enabled = true },
        Guardian = new Guardian { Enabled = true },
        Notifications = new Notifications { Enabled = true, GuardianEvents = true, SkinEvents = true },
        Unity = new UnitySection { UseNamedPipe = false, IpcPort = 7890 },
    };

    /// <summary>模板列表：供选择器和 CLI 使用</summary>
    public static readonly Dictionary<string, TrayConfig> All = new()
    {
        ["standard"] = Standard(),
        ["minimal"] = Minimal(),
        ["office"] = Office(),
        ["presentation"] = Presentation(),
        ["developer"] = Developer(),
    };
}
