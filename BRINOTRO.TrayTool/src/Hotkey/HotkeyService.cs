/*
 * Registers system-wide hotkeys against the handle of a hidden WPF window and turns their
 * WM_HOTKEY messages into HotkeyTriggered events. Initialize must run first, on the UI thread: it
 * builds the window, hooks WndProc into its HwndSource and then registers the keys read from
 * configuration. Each successful registration is recorded in a shared id-to-name dictionary, and
 * WndProc uses the same dictionary to ignore ids it did not register. A failed registration does
 * not throw; it logs a warning and later raises a conflict event. HandleHotkeyAction maps an id to
 * its action, sending IPC commands directly or moving the work onto the UI dispatcher or the
 * thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Hotkey;

/// <summary>
/// 全局热键服务：通过 Win32 RegisterHotKey + 消息窗口实现系统级热键监听。
/// 消息窗口挂载于 HwndSource 的 WndProc，捕获 WM_HOTKEY(0x0312) 并分发。
///
/// 使用方式（在 TrayTool 启动时调用）：
///   HotkeyService.Instance.Initialize();
///
/// 热键 ID 分配（约定）：
///   0x1001 = 老板键（BossKey）
///   0x1002 = 静音（Mute）
///   0x1003 = 换皮肤 (NextSkin)
///   0x1004 = 喜悦情绪 (EmoHappy)
///   0x1005 = 思考状态 (EmoThink)
///   0x1006 = 切换设置页 (Settings)
///   0x1008 = 桌宠穿透 (PassThrough)
///   0x1009 = 语音控制 (VoiceControl)
/// </summary>
public sealed class HotkeyService : IDisposable
{
    #region 单例
    /// <summary>
    /// Lazy defaults to thread-safe creation, so concurrent first reads of Instance still build a
    /// single service, and the private constructor keeps it the only instance.
    /// </summary>
    private static readonly Lazy<HotkeyService> _instance = new(() => new HotkeyService());
    public static HotkeyService Instance => _instance.Value;
    private HotkeyService() { }
    #endregion

    #region 常量（ID 分配）
    private const int WM_HOTKEY = 0x0312;

    private const int ID_BOSS_KEY = 0x1001;
    private const int ID_MUTE = 0x1002;
    private const int ID_NEXT_SKIN = 0x1003;
    private const int ID_EMO_HAPPY = 0x1004;
    private const int ID_EMO_THINK = 0x1005;
    private const int ID_SETTINGS = 0x1006;
    private const int ID_PASS_THROUGH = 0x1008;
    private const int ID_VOICE_CONTROL = 0x1009;

    /// <summary>RPA 快捷键 — 总结当前网页（Alt+W）</summary>
    private const int ID_RPA_SUMMARIZE = 0x100A;

    /// <summary>RPA 快捷键 — 快速存档（Alt+S）</summary>
    private const int ID_RPA_ARCHIVE = 0x100B;

    /// <summary>RPA 快捷键 — FormMate 填写（Alt+F）</summary>
    private const int ID_RPA_FORM_FILL = 0x100C;

    /// <summary>RPA 快捷键 — 回复建议（Alt+R）</summary>
    private const int ID_RPA_REPLY = 0x100D;

    /// <summary>CubitBar 唤出快捷键（ID = 4112）</summary>
    private const int ID_CUBITBAR = 0x1010;

    /// <summary>蕴藉工坊面板快捷键（ID = 4113）</summary>
    private const int ID_YUNJIE = 0x1011;

    /// <summary>寰舆台窗口快捷键（ID = 4114）</summary>
    private const int ID_ZALLADOR = 0x1012;
    #endregion

    #region 字段
    /// <summary>
    /// Kept in a field so the window lives as long as the service; only its handle is used, and
    /// Dispose closes it.
    /// </summary>
    private Window? _permanentHotkeyMessageWindow;
    private HwndSource? _hwndSource;
    /// <summary>
    /// Stays zero until Initialize runs, and TryUnregister skips the Win32 call while it is still
    /// zero.
    /// </summary>
    private nint _hwnd = nint.Zero;
    /// <summary>
    /// Holds only the ids whose RegisterHotKey call succeeded, each mapped to the name reported in
    /// events, and WndProc drops any id not found here.
    /// </summary>
    private readonly Dictionary<int, string> _registeredKeys = new();
    #endregion

    #region 公开事件
    /// <summary>
    /// Raised on the UI thread with the id and name for each hotkey press, and also, after a delay,
    /// with id -1 and a name of the form conflict:&lt;hotkey&gt; when a registration fails.
    /// </summary>
    public event EventHandler<HotkeyEventArgs>? HotkeyTriggered;
    #endregion

    #region 初始化 / 释放
    /// <summary>
    /// 初始化热键服务（必须在 Application.Startup 之后，UI 线程调用）。
    /// </summary>
    public void Initialize()
    {
        // 创建不可见消息窗口，用于接收 WM_HOTKEY 消息
        _permanentHotkeyMessageWindow = new Window
        {
            Width = 0,
            Height = 0,
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
            Opacity = 0,
            ResizeMode = ResizeMode.NoResize,
            Title = "BRINOTRO_HotkeyMsgWindow",
        };
        // Show followed by Hide forces WPF to create the native window, while Hide keeps the
        // zero-size, fully transparent window out of sight.
        _permanentHotkeyMessageWindow.Show();
        _permanentHotkeyMessageWindow.Hide(); // 保持隐藏，只需其 Handle

        var helper = new WindowInteropHelper(_permanentHotkeyMessageWindow);
        // EnsureHandle guarantees a valid HWND even if the window has not produced one yet, and
        // RegisterHotKey is later bound to this handle.
        helper.EnsureHandle();
        _hwnd = helper.Handle;

        _hwndSource = HwndSource.FromHwnd(_hwnd);
        // Attaching WndProc as a hook lets it see every message this window receives, from which
        // it picks out WM_HOTKEY.
        _hwndSource?.AddHook(WndProc);

        Logger.Info($"[Hotkey] 消息窗口已创建，HWND=0x{_hwnd:X}", "Initialize");

        // 从配置注册热键
        var cfg = Config.ConfigurationManager.Instance.Current.Hotkeys;
        // Runs last because TryRegister passes _hwnd, which is only set above.
        RegisterFromConfig(cfg);
    }

    /// <summary>根据 Hotkeys 配置批量注册/重注册热键。</summary>
    public void RegisterFromConfig(Config.Hotkeys cfg)
    {
        // When hotkeys are disabled nothing new is registered, but keys registered by an earlier
        // call are not removed here.
        if (!cfg.Enabled)
        {
            Logger.Info("[Hotkey] 热键已在配置中禁用，跳过注册", "RegisterFromConfig");
            return;
        }

        // The eight core keys are passed straight through, because TryRegister itself returns
        // false for a blank string and so skips empty entries.
        TryRegister(ID_BOSS_KEY, cfg.BossKey, "BossKey");
        TryRegister(ID_MUTE, cfg.MuteKey, "Mute");
        TryRegister(ID_NEXT_SKIN, cfg.NextSkinKey, "NextSkin");
        TryRegister(ID_EMO_HAPPY, cfg.EmoHappyKey, "EmoHappy");
        TryRegister(ID_EMO_THINK, cfg.EmoThinkKey, "EmoThink");
        TryRegister(ID_SETTINGS, cfg.SettingsKey, "Settings");
        TryRegister(ID_PASS_THROUGH, cfg.PassThroughKey, "PassThrough");
        TryRegister(ID_VOICE_CONTROL, cfg.VoiceControlKey, "VoiceControl");

        // RPA 快捷键
        if (!string.IsNullOrWhiteSpace(cfg.RpaSummarizeKey))
            TryRegister(ID_RPA_SUMMARIZE, cfg.RpaSummarizeKey, "RpaSummarize");
        if (!string.IsNullOrWhiteSpace(cfg.RpaArchiveKey))
            TryRegister(ID_RPA_ARCHIVE, cfg.RpaArchiveKey, "RpaArchive");
        if (!string.IsNullOrWhiteSpace(cfg.RpaFormFillKey))
            TryRegister(ID_RPA_FORM_FILL, cfg.RpaFormFillKey, "RpaFormFill");
        if (!string.IsNullOrWhiteSpace(cfg.RpaReplyKey))
            TryRegister(ID_RPA_REPLY, cfg.RpaReplyKey, "RpaReply");
    }

    /// <summary>注销所有已注册的热键。</summary>
    public void UnregisterAll()
    {
        // ToList copies the keys first because TryUnregister removes entries during the loop, and
        // removing from the live key collection would invalidate the enumerator.
        foreach (var id in _registeredKeys.Keys.ToList())
            TryUnregister(id);
        // Clear also drops any entries that TryUnregister left in place while _hwnd was still
        // zero.
        _registeredKeys.Clear();
        Logger.Info("[Hotkey] 所有热键已注销", "UnregisterAll");
    }

    /// <summary>运行时更新单个热键（先注销旧的，再注册新的）。</summary>
    public bool UpdateHotkey(int id, string hotkeyStr, string name)
    {
        // Freeing the id first lets the same id be bound to the new combination; if the new string
        // is blank or fails to register, the id stays unregistered and false is returned.
        TryUnregister(id);
        return TryRegister(id, hotkeyStr, name);
    }
    #endregion

    #region 热键注册/注销
    private bool TryRegister(int id, string hotkeyStr, string name)
    {
        if (string.IsNullOrWhiteSpace(hotkeyStr))
            return false;

        // ParseHotkey yields the modifier flags and the virtual-key code, and a key code of zero
        // is treated as an unparseable string.
        var (modifiers, vk) = Win32Api.ParseHotkey(hotkeyStr);
        if (vk == 0)
        {
            Logger.Warning($"[Hotkey] 无法解析热键字符串: '{hotkeyStr}'（{name}）", "TryRegister");
            return false;
        }

        var ok = Win32Api.RegisterHotKey(_hwnd, id, modifiers, vk);
        if (!ok)
        {
            // The error code is read straight after the failing call so that no later call can
            // overwrite it.
            var err = Marshal.GetLastWin32Error();
            Logger.Warning(
                $"[Hotkey] 注册失败: {hotkeyStr}（{name}），Win32 错误={err}，可能被其他程序占用",
                "TryRegister");

            // 冲突通知（广播冲突错误事件，由 UI 层监听提示用户）
            ConflictNotify(hotkeyStr);
            // A failed id is never added to _registeredKeys, so WndProc ignores it and
            // UnregisterAll does not touch it.
            return false;
        }

        // Indexer assignment overwrites any earlier name for the same id instead of throwing on a
        // duplicate.
        _registeredKeys[id] = name;
        Logger.Info($"[Hotkey] 注册成功: {hotkeyStr}（{name}，id={id}）", "TryRegister");
        return true;
    }

    private void TryUnregister(int id)
    {
        if (_hwnd == nint.Zero) return;
        Win32Api.UnregisterHotKey(_hwnd, id);
        _registeredKeys.Remove(id);
    }

    /// <summary>延迟 2 秒 dispatch 热键冲突事件，让 WndProc 调用栈完全退出后再触发，消除重入风险。</summary>
    private void ConflictNotify(string key)
    {
        // The continuation runs on the thread pool after 2000 ms and queues the event onto the WPF
        // dispatcher, so subscribers receive it on the UI thread; if no Application exists by
        // then, the event is dropped.
        System.Threading.Tasks.Task.Delay(2000).ContinueWith(_ =>
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                HotkeyTriggered?.Invoke(this, new HotkeyEventArgs(-1, $"conflict:{key}"))
            )
        );
    }
    #endregion

    #region WndProc
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Any other message returns zero with handled left false, so WPF keeps processing it
        // normally.
        if (msg != WM_HOTKEY)
            return nint.Zero;

        // For WM_HOTKEY, wParam carries the id that was passed to RegisterHotKey, for example
        // 0x1002 for the mute key.
        var id = wParam.ToInt32();
        if (!_registeredKeys.TryGetValue(id, out var name))
            return nint.Zero;

        Logger.Debug($"[Hotkey] 触发: id={id}, name={name}", "WndProc");
        HotkeyTriggered?.Invoke(this, new HotkeyEventArgs(id, name));

        // Marking the message handled stops further processing of a hotkey that this service owns.
        handled = true;
        return nint.Zero;
    }

    /// <summary>
    /// Static and independent of registration state: it acts on whatever id it is given and
    /// silently ignores any id that has no case, including the -1 used by conflict events.
    /// </summary>
    public static void HandleHotkeyAction(int id)
    {
        var ipc = IpcClient.Instance;
        switch (id)
        {
            case ID_BOSS_KEY:
                // 老板键：切换 Unity 窗口可见性（走 IPC，不经 SDK）
                var st = AppState.Instance;
                // The command is chosen from the visibility flag cached in AppState, so each press
                // sends the opposite of what that flag currently says.
                if (st.UnityVisible) ipc.Send("window_hide");
                else ipc.Send("window_show");
                Logger.Info("[Hotkey] 老板键触发", "HandleHotkeyAction");
                break;

            case ID_MUTE:
                // 静音：通过 IPC audio_mute 控制 Unity 侧 AudioBridge
                if (AppState.Instance.IsMuted) ipc.Send("audio_unmute");
                else ipc.Send("audio_mute");
                break;

            case ID_NEXT_SKIN:
                // 切换皮肤：取皮肤列表，切换下一个
                SwitchNextSkin(ipc);
                break;

            case ID_EMO_HAPPY:
                // The happy and think emotions are sent with fixed intensities of 0.8 and 0.6.
                ipc.Send("emotion", new EmotionPayload { Tag = "happy", Intensity = 0.8f });
                break;

            case ID_EMO_THINK:
                ipc.Send("emotion", new EmotionPayload { Tag = "think", Intensity = 0.6f });
                break;

            case ID_SETTINGS:
                // 打开设置窗口
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    // This lambda runs on the UI thread, where OpenSettings can touch WPF objects;
                    // nothing happens if the current application is of another type.
                    if (System.Windows.Application.Current is App.BRINOTROTrayApp app)
                        app.OpenSettings();
                });
                break;

            case ID_PASS_THROUGH:
                // 桌宠穿透切换（持久化配置并推送给 Unity）
                System.Threading.Tasks.Task.Run(async () =>
                {
                    var cfg = Config.ConfigurationManager.Instance.Current;
                    var next = !cfg.UnityUserSettings.GlobalClickThrough;
                    // Writes the negation of the flag read just above, and pushes the user
                    // settings to Unity only after the awaited update has finished.
                    await Config.ConfigurationManager.Instance.UpdateAsync(c => c.UnityUserSettings.GlobalClickThrough = next);
                    IPC.UnitySettingsBridge.Instance.PushUserSettings("hotkey");
                    Logger.Info($"[Hotkey] PassThrough 切换 → {next}", "HandleHotkeyAction");
                });
                break;

            case ID_VOICE_CONTROL:
                // 语音控制切换
                System.Threading.Tasks.Task.Run(() =>
                {
                    // Reads the flag and then writes its inverse on a thread-pool thread, off the
                    // message loop.
                    var current = AppState.Instance.VoiceControlEnabled;
                    AppState.Instance.VoiceControlEnabled = !current;
                    Logger.Info($"[Hotkey] VoiceControl 切换 → {!current}", "HandleHotkeyAction");
                });
                break;

            case ID_RPA_SUMMARIZE:
                // RPA 快捷键动作
                Logger.Info("[Hotkey] RPA 快捷键：总结当前网页（Alt+W）", "HandleHotkeyAction");
                // Each RPA action runs on the thread pool inside its own try/catch, so a failure
                // is logged as a warning and never reaches the caller.
                _ = Task.Run(() =>
                {
                    try
                    {
                        Bridge.BRINOTROBridge.Instance.TriggerQuickRpaAction("summarize_page");
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning($"[Hotkey] RpaSummarize 失败: {ex.Message}", "HandleHotkeyAction");
                    }
                });
                break;

            case ID_RPA_ARCHIVE:
                Logger.Info("[Hotkey] RPA 快捷键：快速存档（Alt+S）", "HandleHotkeyAction");
                _ = Task.Run(() =>
                {
                    try
                    {
                        Bridge.BRINOTROBridge.Instance.TriggerQuickRpaAction("archive_page");
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning($"[Hotkey] RpaArchive 失败: {ex.Message}", "HandleHotkeyAction");
                    }
                });
                break;

            case ID_RPA_FORM_FILL:
                Logger.Info("[Hotkey] RPA 快捷键：FormMate 填写（Alt+F）", "HandleHotkeyAction");
                _ = Task.Run(() =>
                {
                    try
                    {
                        Bridge.BRINOTROBridge.Instance.TriggerQuickRpaAction("fill_form_now");
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning($"[Hotkey] RpaFormFill 失败: {ex.Message}", "HandleHotkeyAction");
                    }
                });
                break;

            case ID_RPA_REPLY:
                Logger.Info("[Hotkey] RPA 快捷键：回复建议（Alt+R）", "HandleHotkeyAction");
                _ = Task.Run(() =>
                {
                    try
                    {
                        Bridge.BRINOTROBridge.Instance.TriggerQuickRpaAction("reply_assist");
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning($"[Hotkey] RpaReply 失败: {ex.Message}", "HandleHotkeyAction");
                    }
                });
                break;

            case ID_CUBITBAR:
                // CubitBar 唤出：切换显隐
                Logger.Info("[Hotkey] CubitBar 热键触发 → ToggleVisibility", "HandleHotkeyAction");
                // Plugin visibility toggles are queued onto the dispatcher so that they run on the
                // UI thread that owns their windows.
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => Plugins.CubitBar.CubitBarPlugin.Instance.ToggleVisibility());
                break;

            case ID_YUNJIE:
                // 蕴藉工坊面板：切换悬浮窗
                Logger.Info("[Hotkey] 蕴藉工坊热键触发 → ToggleVisibility", "HandleHotkeyAction");
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => Plugins.Yunjie.YunjieStudioPlugin.Instance.ToggleVisibility());
                break;

            case ID_ZALLADOR:
                // 寰舆台窗口：切换显隐
                Logger.Info("[Hotkey] 寰舆台热键触发 → ToggleVisibility", "HandleHotkeyAction");
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => Plugins.Zallador.ZalladorAtlasPlugin.Instance.ToggleVisibility());
                break;
        }
    }

    /// <summary>临时注册 CubitBar 热键（由 CubitBarService 调用）。</summary>
    public bool TryRegisterCubitBar(int id, string hotkeyStr, string name)
    {
        // 幂等：若 ID 已在注册表中（重复安装场景），跳过重复注册
        if (_registeredKeys.ContainsKey(id))
        {
            // Returns true without comparing hotkeyStr, so a repeated call with a different
            // combination keeps the original binding.
            Logger.Debug($"[Hotkey] TryRegisterCubitBar: id={id} 已注册，跳过（幂等）", "TryRegisterCubitBar");
            return true;
        }
        return TryRegister(id, hotkeyStr, name);
    }

    /// <summary>注销 CubitBar 热键（由 CubitBarService 调用）。</summary>
    public void UnregisterCubitBar(int id) => TryUnregister(id);

    private static void SwitchNextSkin(IpcClient ipc)
    {
        var skins = AppState.Instance.AvailableSkins;
        // An empty list returns early, which also avoids a modulo by zero on the next lines.
        if (skins.Count == 0) return;

        // FindIndex gives -1 when no skin is marked current, and (-1+1) % Count then selects the
        // first skin; with 3 skins and index 2 current, (2+1) % 3 = 0 wraps back to the first
        // skin.
        var currentIdx = skins.FindIndex(s => s.IsCurrent);
        var nextIdx = (currentIdx + 1) % skins.Count;
        var next = skins[nextIdx];

        ipc.Send("skin_change", new SkinChangePayload { Path = next.Path });
        Logger.Info($"[Hotkey] 热键切换皮肤: {next.Name}", "SwitchNextSkin");
    }
    #endregion

    #region IDisposable
    public void Dispose()
    {
        // Hotkeys are unregistered while the window handle is still valid, before the hook source
        // is disposed and the window closed.
        UnregisterAll();
        _hwndSource?.Dispose();
        _permanentHotkeyMessageWindow?.Close();
    }
    #endregion
}
