/*
 * Turns one line of control text into a reply string. ExecuteAsync splits the line on spaces,
 * lowercases the first word, and asks ResolvesToContractCommand whether the command registry
 * should handle it. If so, the whole trimmed line goes to the registry and the result is rendered
 * as JSON or human text. Otherwise a switch dispatches to a private handler; most handlers check
 * the IPC connection and send a message through IpcClient, or update ConfigurationManager. The
 * reply from this path is written to the audit log before it is returned, and replies are
 * localized through L10n.T.
 */
using BRINOTRO.TrayTool.App;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Guardian;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Tray;
using BRINOTRO.TrayTool.Utils;
using System.Text.Json;

namespace BRINOTRO.TrayTool.CLI;

/// <summary>
/// brinotro-ctl.exe 命令路由器
/// 处理来自命令行的 TrayTool 控制指令
/// </summary>
public static class CommandRouter
{
    /// <summary>
    /// 这些词是旧命令系统（switch 内置分支）的专有命令词，不让 Provider 抢占。
    /// 其余命令（含 Provider 单例反向包装的 ICliCapability，如 jobs/task/mail.*/sheet.*/skin.*）
    /// 走 CliCommandRegistry 契约路径。
    /// </summary>
    private static readonly HashSet<string> _legacyWords = new(StringComparer.OrdinalIgnoreCase)
    {
        // 进程管理
        "start", "stop", "restart",
        // 显示
        "show", "hide", "toggle",
        // 音频
        "mute", "unmute", "volume",
        // 角色
        "skin", "emotion",
        // 配置
        "template", "autostart", "lang", "reload-config",
        // 帮助
        "help", "--help", "-h",
    };

    /// <summary>
    /// 执行控制命令（brinotro-ctl exe 入口处的 fallback 路径）
    /// 路由顺序：
    ///   1. Registry 非空且命令应走契约（见 ResolvesToContractCommand）→ 走契约路径
    ///   2. 否则 → switch 旧分支
    /// </summary>
    public static async Task<string> ExecuteAsync(string input)
    {
        // Splitting on single spaces with RemoveEmptyEntries drops runs of spaces, so "volume  50"
        // still yields ["volume","50"]; tabs are not separators and quoting is not recognised.
        string[] parts = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank or all-space input returns here, before the registry or the audit log is touched.
        if (parts.Length == 0)
            return L10n.T("ctl.unknown_cmd", "(empty)");

        // Only the command word is lowercased; arguments keep their case, so skin paths and
        // language codes are forwarded as typed.
        string cmd = parts[0].ToLowerInvariant();
        string[] args = parts.Skip(1).ToArray();

        Logger.Debug($"[CTL] 执行: cmd={cmd}, args=[{string.Join(", ", args)}]");

        // ── 契约路径（优先；能力中心为权威，Provider 注册项自动纳入）──
        if (CliCommandRegistry.Instance.Count > 0 && ResolvesToContractCommand(cmd, parts))
        {
            // The registry receives the original trimmed line rather than the split parts, so it
            // parses arguments itself; the lowercased cmd is used here only for routing and for
            // choosing the output format.
            var res = await CliCommandRegistry.Instance.ExecuteAsync(input.Trim(), CliSource.Pipe);
            // On this path status always gets JSON, as the legacy HandleStatus also returns JSON;
            // any other command needs a --json argument somewhere after the command word.
            bool wantJson = cmd == "status" || args.Any(a => a.Equals("--json", StringComparison.OrdinalIgnoreCase));
            return wantJson ? res.ToJson() : res.ToHuman();
        }

        // Reached when the registry is empty or the word did not resolve to a contract command; an
        // unlisted word falls to the default arm and gets the unknown-command message containing
        // that word.
        string finalResult = cmd switch
        {
            // 进程管理
            "start"          => await HandleStart(args),
            "stop"           => HandleStop(),
            "restart"        => await HandleRestart(args),
            "status"         => HandleStatus(),

            // 窗口/桌宠控制（发 IPC）
            "show"           => HandleIpc("window_show"),
            "hide"           => HandleIpc("window_hide"),
            "toggle"         => HandleIpc("window_toggle"),

            // 音频
            "mute"           => HandleIpc("audio_mute"),
            "unmute"         => HandleIpc("audio_unmute"),
            "volume"         => HandleVolume(args),

            // 角色
            "skin"           => HandleSkin(args),
            "emotion"        => HandleEmotion(args),

            // 配置
            "template"       => await HandleTemplate(args),
            "autostart"      => await HandleAutoStart(args),
            "lang"           => await HandleLanguage(args),
            "reload-config"  => await HandleReloadConfig(),

            // 帮助
            "help" or "--help" or "-h" => HandleHelp(),

            _ => L10n.T("ctl.unknown_cmd", cmd),
        };

        // 旧路径也写审计（source=legacy）——统一事件流
        try { CliAuditLogger.Instance.LogLegacy(cmd, input.Trim(), finalResult); } catch { /* 审计失败不阻断主流程 */ }
        return finalResult;
    }

    // ────────────────────────────────────────────────
    // 进程管理
    // ────────────────────────────────────────────────

    private static async Task<string> HandleStart(string[] args)
    {
        // brinotro-ctl start [--template route] [--silent] [--skin path]
        string template  = GetFlag(args, "--template") ?? "standard";
        // --silent is matched exactly and case-sensitively by Contains, whereas GetFlag ignores
        // case.
        bool   silent    = args.Contains("--silent");
        string? skinPath = GetFlag(args, "--skin");

        // The template is applied and awaited before any skin message is sent.
        await ConfigurationManager.Instance.ApplyTemplateAsync(template);
        // Unlike the skin command, this sends the --skin value as given, without checking
        // IpcConnected and without resolving a skin ID.
        if (skinPath != null)
            IpcClient.Instance.Send("skin_change", new SkinChangePayload { Path = skinPath });

        // For example, "start --silent" with no --template falls back to standard and replies with
        // the ok text followed by "[template=standard,silent]".
        return L10n.T("ctl.ok") + $" [template={template}{(silent ? ",silent" : "")}]";
    }

    /// <summary>
    /// Returns immediately so the reply is written before shutdown starts about 500 ms later. The
    /// shutdown is dispatched to the WPF UI thread, and it does nothing when there is no
    /// Application or it is not a BRINOTROTrayApp.
    /// </summary>
    private static string HandleStop()
    {
        // 延迟后在 UI 线程上关闭当前实例
        _ = Task.Delay(500).ContinueWith(_ =>
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                (System.Windows.Application.Current as BRINOTROTrayApp)?.RequestShutdown()));
        return L10n.T("ctl.ok");
    }

    private static async Task<string> HandleRestart(string[] args)
    {
        // The restart counter that status reports is set to zero before the guardian restart is
        // awaited, so a manual restart starts the count afresh.
        AppState.Instance.RestartAttempts = 0;
        await GuardianService.Instance.ManualRestartAsync();
        return L10n.T("ctl.ok") + " [restarting]";
    }

    private static string HandleStatus()
    {
        var state = AppState.Instance;
        var cfg   = ConfigurationManager.Instance.Current;
        // Values are read from the shared AppState and the current config at this moment, with no
        // IPC round trip; enums go through ToString so they appear as names rather than numbers.
        var json  = JsonSerializer.Serialize(new
        {
            version      = "2.1.5.0",
            runState     = state.RunState.ToString(),
            ipcConnected = state.IpcConnected,
            unityPid     = state.UnityProcessId,
            unityVisible = state.UnityVisible,
            emotion      = state.Emotion.ToString(),
            currentSkin  = state.CurrentSkinName,
            isMuted      = state.IsMuted,
            restartAttempts = state.RestartAttempts,
            template     = cfg.General.Template,
            language     = cfg.General.Language,
        }, JsonOptions.Pretty);
        return json;
    }

    private static string HandleIpc(string msgType)
    {
        // When AppState reports no connection, the message is not sent at all and the caller gets
        // the not-connected reply.
        if (!AppState.Instance.IpcConnected)
            return L10n.T("ctl.not_connected");
        IpcClient.Instance.Send(msgType);
        return L10n.T("ctl.ok");
    }

    private static string HandleVolume(string[] args)
    {
        if (!AppState.Instance.IpcConnected)
            return L10n.T("ctl.not_connected");
        // A missing argument, or one int.TryParse rejects such as "50.5" or "loud", gets the usage
        // error.
        if (args.Length == 0 || !int.TryParse(args[0], out int vol))
            return L10n.T("ctl.error", "用法: volume <0-100>");

        // Out-of-range values are clamped rather than rejected: "volume 150" sends 100 and "volume
        // -5" sends 0.
        vol = Math.Clamp(vol, 0, 100);
        IpcClient.Instance.Send("audio_volume", new AudioVolumePayload { Value = vol });
        return L10n.T("ctl.ok") + $" [volume={vol}]";
    }

    private static string HandleSkin(string[] args)
    {
        if (!AppState.Instance.IpcConnected)
            return L10n.T("ctl.not_connected");
        if (args.Length == 0)
            return L10n.T("ctl.error", "用法: skin <路径或皮肤ID>");

        // Rejoining the arguments lets a path containing spaces be given unquoted, although runs
        // of spaces have already collapsed to one in the initial split.
        string pathOrId = string.Join(" ", args);
        // 若不是路径则尝试匹配皮肤 ID
        if (!File.Exists(pathOrId))
        {
            // When no file exists at that text, it is compared case-insensitively with the Id of
            // each entry in AvailableSkins; the first match's Path replaces the text.
            var entry = AppState.Instance.AvailableSkins.FirstOrDefault(s =>
                s.Id.Equals(pathOrId, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
                return L10n.T("ctl.error", $"找不到皮肤: {pathOrId}");
            pathOrId = entry.Path;
        }

        IpcClient.Instance.Send("skin_change", new SkinChangePayload { Path = pathOrId });
        return L10n.T("ctl.ok") + $" [skin={pathOrId}]";
    }

    private static string HandleEmotion(string[] args)
    {
        if (!AppState.Instance.IpcConnected)
            return L10n.T("ctl.not_connected");
        if (args.Length == 0)
            return L10n.T("ctl.error", "用法: emotion <tag> [intensity]");

        // The tag is lowercased but not checked against the list in the help text.
        string tag  = args[0].ToLowerInvariant();
        // Intensity defaults to 0.8 when absent or unparseable, and float.TryParse uses the
        // current culture; for example, "emotion Happy" sends tag happy with intensity 0.8.
        float  intensity = args.Length > 1 && float.TryParse(args[1], out float f) ? f : 0.8f;
        IpcClient.Instance.Send("emotion", new EmotionPayload { Tag = tag, Intensity = intensity });
        return L10n.T("ctl.ok") + $" [emotion={tag}, intensity={intensity}]";
    }

    private static async Task<string> HandleTemplate(string[] args)
    {
        if (args.Length == 0)
            return L10n.T("ctl.error", "用法: template <standard|minimal|office|presentation|developer>");

        // The name is passed on without checking it against the names listed in the usage text.
        await ConfigurationManager.Instance.ApplyTemplateAsync(args[0]);
        return L10n.T("ctl.ok") + $" [template={args[0]}]";
    }

    private static async Task<string> HandleAutoStart(string[] args)
    {
        if (args.Length == 0)
            return L10n.T("ctl.error", "用法: autostart <on|off>");

        // Only on, true or 1 (in any case) enable; any other word disables, so "autostart yes"
        // turns autostart off.
        bool enable = args[0].ToLowerInvariant() is "on" or "true" or "1";
        // The reply depends only on SetAutoStart's result, while the saved config is updated to
        // the requested value in either case.
        bool ok     = ConfigurationManager.Instance.SetAutoStart(enable);
        await ConfigurationManager.Instance.UpdateAsync(c => c.General.AutoStart = enable);
        return ok ? L10n.T(enable ? "autostart.enable" : "autostart.disable")
                  : L10n.T("autostart.failed");
    }

    private static async Task<string> HandleReloadConfig()
    {
        Logger.Info("[CTL] reload-config: 触发 Gateway 立即重探");
        try
        {
            var cfg = ConfigurationManager.Instance.Current;
            // The reprobe runs on the thread pool and is not awaited, so the reply returns at
            // once; a reprobe failure is only logged and never reaches the caller.
            _ = Task.Run(async () =>
            {
                try
                {
                    await BRINOTRO.TrayTool.Gateway.GatewayIntegrationService.Instance.ForceReprobeAsync(cfg);
                    Logger.Info("[CTL] reload-config: 重探完成");
                }
                catch (Exception ex) { Logger.Warning($"[CTL] reload-config: 重探失败 {ex.Message}"); }
            });
            return "ok [reload-config triggered]";
        }
        catch (Exception ex)
        {
            // This catch only sees failures while reading the config or queuing the task, not
            // failures inside the reprobe.
            Logger.Warning($"[CTL] reload-config 失败: {ex.Message}");
            return $"error: {ex.Message}";
        }
    }

    private static async Task<string> HandleLanguage(string[] args)
    {
        if (args.Length == 0)
            return L10n.T("ctl.error", "用法: lang <zh-CN|en-US|ja-JP|auto>");

        string lang = args[0];
        // The language is switched before the config is saved and the tray menu is rebuilt, so the
        // rebuilt menu picks up the new language.
        LocalizationManager.Instance.SwitchLanguage(lang);
        await ConfigurationManager.Instance.UpdateAsync(c => c.General.Language = lang);
        TrayIconManager.Instance.RebuildContextMenu();
        return L10n.T("ctl.ok") + $" [language={lang}]";
    }

    /// <summary>
    /// The help text lists only commands handled by the switch; "help" is a legacy word, so it
    /// always lands here.
    /// </summary>
    private static string HandleHelp() =>
        "BRINOTRO TrayTool Control Interface (brinotro-ctl)\r\n" +
        "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\r\n" +
        "进程管理:\r\n" +
        "  start [--template <name>] [--silent] [--skin <path>]\r\n" +
        "  stop\r\n" +
        "  restart\r\n" +
        "  status                    输出 JSON 格式状态\r\n" +
        "\r\n显示控制:\r\n" +
        "  show / hide / toggle\r\n" +
        "\r\n音频控制:\r\n" +
        "  mute / unmute\r\n" +
        "  volume <0-100>\r\n" +
        "\r\n角色控制:\r\n" +
        "  skin <路径或皮肤ID>\r\n" +
        "  emotion <tag> [intensity]\r\n" +
        "    tag: neutral|happy|sad|angry|think|surprise|react\r\n" +
        "\r\n配置:\r\n" +
        "  template <standard|minimal|office|presentation|developer>\r\n" +
        "  autostart <on|off>\r\n" +
        "  lang <zh-CN|en-US|ja-JP|auto>\r\n" +
        "\r\n帮助:\r\n" +
        "  help\r\n" +
        "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━";

    // ────────────────────────────────────────────────
    // 工具方法
    // ────────────────────────────────────────────────

    /// <summary>
    /// 判断一行命令是否应该走契约栈（CliCommandRegistry）而非旧 switch。
    /// 标准：
    ///   - 顶层命令/schema 词（commands/schema/--export-schema）必须走契约 → 返回 true
    ///   - 命令词在 _legacyWords 中（如 help/show/hide/start/skin）则走旧 switch
    ///   - 带点号命令（jobs.show/skin.list/task.annotate/mail.draft）→ 匹配已注册命令完整名才走契约
    ///   - 首词 + "." + 次词 组成已注册命令名时走契约
    ///   - 其余单词命令在 Registry 中注册则走契约
    /// </summary>
    private static bool ResolvesToContractCommand(string firstToken, string[] parts)
    {
        // ① 顶层命令/schema 词优先走契约
        if (firstToken == "commands" || firstToken == "schema" || firstToken == "--export-schema")
            return true;

        // ② 旧词命中 → 走旧 switch（无需再判断 Registry）
        if (_legacyWords.Contains(firstToken))
            return false;

        // The remaining checks only run for words outside the legacy set, so "status" reaches the
        // contract path when the registry has it. For example, "jobs show" passes rule four
        // because the registry contains jobs.show.
        var registry = CliCommandRegistry.Instance;

        // ③ 带点号命令（jobs.show / skin.list…）
        if (firstToken.Contains('.') && registry.Contains(firstToken))
            return true;

        // ④ 单词命令：尝试拼接为已注册的"带点号命令"（如 jobs show → jobs.show）
        if (parts.Length >= 2 && registry.Contains(firstToken + "." + parts[1].ToLowerInvariant()))
            return true;

        // ⑤ 旧词典之外的单词命令：Registry 中存在则走契约，否则退回 switch
        if (registry.Contains(firstToken))
            return true;

        // Returning false sends the line to the switch, where any word it does not list gets the
        // unknown-command reply.
        return false;
    }

    /// <summary>
    /// Returns the token that follows the first case-insensitive match of the flag. The loop stops
    /// one short of the end, so a trailing flag with no value gives null; ["--template"] therefore
    /// makes start use standard. The token taken as the value can itself be a flag, so "--template
    /// --silent" yields "--silent".
    /// </summary>
    private static string? GetFlag(string[] args, string flag)
    {
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i].Equals(flag, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        return null;
    }
}
