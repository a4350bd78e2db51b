/*
 * Builds the built-in workflow definitions that ship with the tool, grouped into efficiency, fun,
 * live-streaming, development and maintenance. CreateAll yields them lazily from private factory
 * methods, so each enumeration constructs fresh WorkflowDefinition objects, and a caller that
 * edits one instance never changes another. Each definition pairs optional parameters with steps.
 * DependsOn lists fix their order, and Condition strings, where present, compare a parameter
 * against a literal so one template can carry several branches. Every template is stamped with
 * Source "template" and Confidence Exact; bundle imports are restamped by the importer as
 * shared-import instead.
 */
using System.Collections.Generic;

namespace BRINOTRO.TrayTool.Bridge.Workflow;

/// <summary>官方内置流程模板 · 开箱新手流水线。
/// 单一代码所有权扩展点：仅本静态类 + 下方 CreateXxx 产出官方内置成员，
/// 新增官方模板时在本类追加 CreateXxx() 并在 CreateAll 中产出。
/// 模板只是"方便打开正确工作流的入口"，不是特权通道。</summary>
internal static class OfficialTemplates
{
    /// <summary>全部官方模板。</summary>
    public static IEnumerable<WorkflowDefinition> CreateAll()
    {
        // ── 效率 ──
        yield return CreateFocusMode();
        // Each Create call runs only when the enumerator reaches its yield, so a consumer that
        // stops early never builds the later templates.
        yield return CreateDailyBrief();
        // ── 娱乐 ──
        yield return CreateEmotionReel();
        // ── 直播 ──
        yield return CreateOpenStage();
        // The two live-streaming templates mirror each other. One shows, then restores sound; the
        // other mutes, then hides.
        yield return CreateOffStage();
        // ── 开发 ──
        yield return CreateMcpInspect();
        // Both development templates take at most one parameter and are read-only, apart from the
        // optional scan step in the topology template.
        yield return CreateNetTopology();
        // ── 系统维护 ──
        yield return CreateCommandMap();
    }

    /// <summary>情绪取值（与 ui.emotion 一致）。</summary>
    private static List<string> MoodEnum() => new()
    { "neutral", "happy", "sad", "angry", "think", "surprise", "react", "talking" };

    // ═══════════════════════════ 效率 ═══════════════════════════

    /// <summary>专注模式 · mode∈{enter,exit}（默认 enter，一键静音+隐藏桌宠）。
    /// 场景：开会/结对时切换干扰最低的呈现状态。
    ///   enter(默认)：静音(ui.mute) → 隐藏桌宠(ui.hide)
    ///   exit：恢复声音(ui.unmute) → 唤出桌宠(ui.show) → 回归问候(ui.emotion happy)
    /// 本模板只动呈现层(Mute/Hide)。</summary>
    private static WorkflowDefinition CreateFocusMode() => new()
    {
        Id = "efficiency.focus-mode",
        Name = "专注模式",
        Description = "一键切换专注模式：enter 静音并隐藏桌宠（免打扰）；exit 恢复显示、声音并问候。" +
                      "纯呈现层操作，不动配置与网络。",
        Version = "1.0",
        Category = "效率",
        Keywords = new() {
            "专注", "免打扰", "勿扰", "安静", "专注模式",
            "focus", "dnd", "concentrate" },
        Parameters = new()
        {
            new WorkflowParam
            {
                // With mode omitted the default enter applies, so only quiet and hide match their
                // conditions and the three exit steps are skipped. Passing mode=exit reverses
                // this, and loud → show → greet runs instead.
                Name = "mode", Type = "enum", Required = false,
                Default = "enter", EnumValues = new() { "enter", "exit" },
                Help = "enter=进入专注（静音+隐藏，一键默认）；exit=退出专注（恢复+问候）"
            }
        },
        // enter 分支：静音 → 隐藏
        // exit 分支：恢复声音 → 唤出 → 问候
        Steps = new()
        {
            new WorkflowStep
            {
                // quiet and loud have no DependsOn, so each is the root of its own branch. The two
                // branches test opposite literals of the same parameter, so one mode value can
                // satisfy only one branch's conditions.
                Id = "quiet", Title = "静音", Command = "ui.mute",
                Condition = "param.mode == enter"
            },
            new WorkflowStep
            {
                Id = "hide", Title = "隐藏桌宠", Command = "ui.hide",
                // 隐藏依赖静音：保证先静音后隐藏
                DependsOn = new() { "quiet" },
                Condition = "param.mode == enter"
            },
            new WorkflowStep
            {
                Id = "loud", Title = "恢复声音", Command = "ui.unmute",
                Condition = "param.mode == exit"
            },
            new WorkflowStep
            {
                Id = "show", Title = "唤出桌宠", Command = "ui.show",
                DependsOn = new() { "loud" },
                Condition = "param.mode == exit"
            },
            new WorkflowStep
            {
                Id = "greet", Title = "回归问候", Command = "ui.emotion happy 0.6",
                DependsOn = new() { "show" },
                Condition = "param.mode == exit"
            }
        },
        Meta = new() { Source = "template", Confidence = WorkflowConfidence.Exact }
    };

    /// <summary>全局速览 · net∈{on,off}（默认 on；仅 on 与 off 两个值）。
    /// 场景：早会/开工前 10 秒掌握全局状况。
    ///   概览 + 网关 状态为基线；net==on 附加 TTNet 平台状态。
    /// 全只读：无副作用，风险低危。
    /// 警示：net==off 不是否定联网能力，只是跳过平台状态追加。</summary>
    private static WorkflowDefinition CreateDailyBrief() => new()
    {
        Id = "efficiency.daily-brief",
        Name = "全局速览",
        Description = "10 秒掌握全局：系统总览、网关状态，可选附加 TTNet 联网状态。全只读。",
        Version = "1.0",
        Category = "效率",
        Keywords = new() {
            "速览", "简报", "早报", "巡视", "总览",
            "brief", "daily", "overview" },
        Parameters = new()
        {
            new WorkflowParam
            {
                // Because the default is on, a run with no arguments includes the TTNet status
                // step. Only an explicit off removes it.
                Name = "net", Type = "enum", Required = false,
                Default = "on", EnumValues = new() { "on", "off" },
                Help = "是否包含 TTNet 联网状态；默认 on（联网是 TT 精灵核心能力）"
            }
        },
        // status / gateway.status / ttnet.status 均为全只读命令
        // net==on：三步全执行；net==off：仅执行前 2 步
        Steps = new()
        {
            new WorkflowStep
            {
                // gateway and net each depend only on overview, not on each other, so neither
                // waits for the other. overview is the single root of this step graph.
                Id = "overview", Title = "系统总览", Command = "status"
            },
            new WorkflowStep
            {
                Id = "gateway", Title = "网关状态",
                DependsOn = new() { "overview" }, Command = "gateway.status"
            },
            new WorkflowStep
            {
                Id = "net", Title = "联网状态",
                DependsOn = new() { "overview" }, Command = "ttnet.status",
                Condition = "param.net == on"
            }
        },
        Meta = new() { Source = "template", Confidence = WorkflowConfidence.Exact }
    };

    // ═══════════════════════════ 娱乐 ═══════════════════════════

    /// <summary>表情轮播 · m1(默认 happy)/m2(默认 surprise)/m3(默认 think)
    ///   /intensity(默认 0.9) 均为现有枚举/数值域。
    /// 场景：演示/逗趣。唤出后连续三个表情再自动平静：迎宾 → 反差 → 沉思 → 落回 neutral。
    /// 唤出步骤 ContinueOnError=true：Unity 未连接时唤出失败不中断后续表情步骤。
    /// 本模板无副作用。</summary>
    private static WorkflowDefinition CreateEmotionReel() => new()
    {
        Id = "fun.emotion-reel",
        Name = "表情轮播",
        Description = "让桌宠连续做三个表情再落回平静，适合演示与逗趣。" +
                      "需要 Unity 端连接；未连接时唤出步骤失败不中断，后续步骤自行报错。",
        Version = "1.0",
        Category = "娱乐",
        Keywords = new() {
            "表情", "表情秀", "轮播", "表演", "逗趣", "reel", "emotion" },
        Parameters = new()
        {
            new WorkflowParam
            {
                // MoodEnum builds a new list on every call, so m1, m2 and m3 each get an
                // independent EnumValues instance holding the same eight moods. intensity has no
                // EnumValues, and the same value is substituted into all three emotion steps.
                Name = "m1", Type = "enum", Required = false,
                Default = "happy", EnumValues = MoodEnum(),
                Help = "第一个表情，默认 happy（迎宾感最强）"
            },
            new WorkflowParam
            {
                Name = "m2", Type = "enum", Required = false,
                Default = "surprise", EnumValues = MoodEnum(),
                Help = "第二个表情，默认 surprise（反差感）"
            },
            new WorkflowParam
            {
                Name = "m3", Type = "enum", Required = false,
                Default = "think", EnumValues = MoodEnum(),
                Help = "第三个表情，默认 think（收尾沉思）"
            },
            new WorkflowParam
            {
                Name = "intensity", Type = "float", Required = false,
                Default = "0.9",
                Help = "情绪强度 0–1，默认 0.9（表演档）"
            }
        },
        // show 带 ContinueOnError：未连接时唤出失败不牵连表情三连
        Steps = new()
        {
            new WorkflowStep
            {
                // m1 depends on show, so this flag is what lets the chain continue past a failed
                // show. With the defaults filled in, the next steps issue ui.emotion happy 0.9,
                // then surprise 0.9, then think 0.9, before settle sends the fixed ui.emotion
                // neutral 0.5.
                Id = "show", Title = "唤出桌宠", Command = "ui.show",
                ContinueOnError = true  // Unity 未连接时唤出必然失败，表情仍应演完
            },
            new WorkflowStep
            {
                Id = "m1", Title = "表情一",
                DependsOn = new() { "show" },
                Command = "ui.emotion {{param.m1}} {{param.intensity}}"
            },
            new WorkflowStep
            {
                Id = "m2", Title = "表情二",
                DependsOn = new() { "m1" },
                Command = "ui.emotion {{param.m2}} {{param.intensity}}"
            },
            new WorkflowStep
            {
                Id = "m3", Title = "表情三",
                DependsOn = new() { "m2" },
                Command = "ui.emotion {{param.m3}} {{param.intensity}}"
            },
            new WorkflowStep
            {
                Id = "settle", Title = "落回平静",
                DependsOn = new() { "m3" },
                Command = "ui.emotion neutral 0.5"
            }
        },
        Meta = new() { Source = "template", Confidence = WorkflowConfidence.Exact }
    };

    // ═══════════════════════════ 直播 ═══════════════════════════

    /// <summary>开播准备 · mood(默认 happy)/volume(默认 60) 均为现有枚举/数值域。
    /// 场景：直播开播前节奏脚本。依次递进：
    ///   唤出(ui.show) → 迎宾情绪(ui.emotion) → 声音就位(ui.unmute) → 音量就位(ui.volume)。
    /// 全部现有原语。</summary>
    private static WorkflowDefinition CreateOpenStage() => new()
    {
        Id = "live.open-stage",
        Name = "开播准备",
        Description = "直播开播三连：唤出桌宠、切换迎宾情绪、取消静音并设置音量。需要 Unity 端连接。",
        Version = "1.0",
        Category = "直播",
        Keywords = new() {
            "开播", "直播", "上播", "准备直播", "开播准备",
            "live", "stream" },
        Parameters = new()
        {
            new WorkflowParam
            {
                // volume is declared int with Default 60 and no EnumValues. The 0–100 range
                // appears only in Help, and the value goes directly into ui.volume
                // {{param.volume}}. mood is paired with a fixed intensity of 0.9.
                Name = "mood", Type = "enum", Required = false,
                Default = "happy", EnumValues = MoodEnum(),
                Help = "开播情绪，默认 happy（迎宾）"
            },
            new WorkflowParam
            {
                Name = "volume", Type = "int", Required = false,
                Default = "60",
                Help = "开播音量 0–100，默认 60（直播推荐档）"
            }
        },
        Steps = new()
        {
            new WorkflowStep
            {
                // The four steps form one straight chain, show → mood → unmute → volume, so sound
                // is restored only after the emotion step. None of them sets ContinueOnError,
                // unlike the show step in the emotion reel.
                Id = "show", Title = "唤出桌宠", Command = "ui.show"
            },
            new WorkflowStep
            {
                Id = "mood", Title = "迎宾情绪",
                DependsOn = new() { "show" },
                Command = "ui.emotion {{param.mood}} 0.9"
            },
            new WorkflowStep
            {
                Id = "unmute", Title = "声音就位",
                DependsOn = new() { "mood" },
                Command = "ui.unmute"
            },
            new WorkflowStep
            {
                Id = "volume", Title = "设定音量",
                DependsOn = new() { "unmute" },
                Command = "ui.volume {{param.volume}}"
            }
        },
        Meta = new() { Source = "template", Confidence = WorkflowConfidence.Exact }
    };

    /// <summary>下播收尾 · mood∈{neutral,happy,sad,angry,think,surprise,react,talking}（默认 neutral）
    ///   均为现有枚举值域。
    /// 场景：直播收工。三步：静音(ui.mute) → 收播表情(ui.emotion) → 隐藏(ui.hide)。</summary>
    private static WorkflowDefinition CreateOffStage() => new()
    {
        Id = "live.off-stage",
        Name = "下播收尾",
        Description = "下播收尾三连：静音、切换收播表情、隐藏桌宠。",
        Version = "1.0",
        Category = "直播",
        Keywords = new() {
            "下播", "收播", "结束直播", "收工", "off", "end stream" },
        Parameters = new()
        {
            new WorkflowParam
            {
                // With no argument, the default neutral combined with the settle step's fixed 0.5
                // produces ui.emotion neutral 0.5. That is the same command the emotion reel ends
                // on.
                Name = "mood", Type = "enum", Required = false,
                Default = "neutral", EnumValues = MoodEnum(),
                Help = "收播表情，默认 neutral（平静收场）"
            }
        },
        Steps = new()
        {
            new WorkflowStep
            {
                // The chain is mute → settle → hide, so the closing emotion is sent after muting
                // but while the pet is still visible.
                Id = "mute", Title = "静音", Command = "ui.mute"
            },
            new WorkflowStep
            {
                Id = "settle", Title = "收播表情",
                DependsOn = new() { "mute" },
                Command = "ui.emotion {{param.mood}} 0.5"
            },
            new WorkflowStep
            {
                Id = "hide", Title = "隐藏桌宠", Command = "ui.hide",
                // 隐藏依赖收播表情：保证先表情后隐藏
                DependsOn = new() { "settle" }
            }
        },
        Meta = new() { Source = "template", Confidence = WorkflowConfidence.Exact }
    };

    // ═══════════════════════════ 开发 ═══════════════════════════

    /// <summary>MCP 能力检查 · 无参数。
    /// 场景：开发联调第一件事——盘点本端 MCP 服务状态与暴露工具清单。
    ///   mcp.status(状态) → mcp.tools(名册)。两步均为无参命令，链式顺序读。
    /// 全只读：无副作用，风险低危。</summary>
    private static WorkflowDefinition CreateMcpInspect() => new()
    {
        Id = "dev.mcp-inspect",
        Name = "MCP 能力检查",
        Description = "检查 MCP 服务状态并列出当前可见工具清单。全只读，开发联调第一步。",
        Version = "1.0",
        Category = "开发",
        Keywords = new() {
            "mcp", "mcp状态", "工具清单", "工具", "inspect", "tools", "capability" },
        Parameters = new(),
        // mcp.status / mcp.tools 均为只读命令
        Steps = new()
        {
            new WorkflowStep
            {
                // With no parameters, Parameters is an empty list rather than null. The single
                // DependsOn makes tools wait for status.
                Id = "status", Title = "MCP 服务状态", Command = "mcp.status"
            },
            new WorkflowStep
            {
                Id = "tools", Title = "工具清单",
                DependsOn = new() { "status" }, Command = "mcp.tools"
            }
        },
        Meta = new() { Source = "template", Confidence = WorkflowConfidence.Exact }
    };

    /// <summary>联网拓扑巡检 · refresh∈{on,off}（默认 off）。
    /// 场景：开发巡检联网拓扑——当前平台状态 + 已发现节点 + 可选触发一次刷新扫描。
    ///   ttnet.status(状态) → ttnet.peers(名册) → ttnet.scan(可选刷新)。
    /// ttnet.scan 是唯一非只读步：refresh==on 时触发一次主动发现扫描，不改配置。</summary>
    private static WorkflowDefinition CreateNetTopology() => new()
    {
        Id = "dev.net-topology",
        Name = "联网拓扑巡检",
        Description = "TTNet 联网拓扑巡检：服务状态、已发现节点列表，可选末尾触发一次主动扫描（为下次巡检刷新发现结果）。全只读，扫描不改配置。",
        Version = "1.0",
        Category = "开发",
        Keywords = new() {
            "拓扑", "节点", "联网", "网络", "peers", "topology", "net" },
        Parameters = new()
        {
            new WorkflowParam
            {
                // Because the default is off, a plain run stops after peers. Only refresh=on lets
                // the scan step's condition match.
                Name = "refresh", Type = "enum", Required = false,
                Default = "off", EnumValues = new() { "on", "off" },
                Help = "on 时在列出节点后追加触发一次主动发现扫描；默认 off 用现有发现结果"
            }
        },
        // ttnet.status/peers 只读；ttnet.scan 仅在 refresh==on 时执行
        Steps = new()
        {
            new WorkflowStep
            {
                // status → peers → scan is a straight chain. When scan is enabled it always runs
                // after the peer listing, so it cannot alter what that same run's peers step
                // reported.
                Id = "status", Title = "联网状态", Command = "ttnet.status"
            },
            new WorkflowStep
            {
                Id = "peers", Title = "节点列表",
                DependsOn = new() { "status" }, Command = "ttnet.peers"
            },
            new WorkflowStep
            {
                Id = "scan", Title = "主动扫描（可选）",
                DependsOn = new() { "peers" }, Command = "ttnet.scan",
                Condition = "param.refresh == on"
            }
        },
        Meta = new() { Source = "template", Confidence = WorkflowConfidence.Exact }
    };

    // ═══════════════════════════ 系统维护 ═══════════════════════════

    /// <summary>能力面盘点 · 无参数。
    /// 场景：新手/接入者一键了解 TT 精灵可用能力面 = 命令 + 模板 + 快捷键三件套。
    ///   diag.commands(命令选项清单) → alias.list(命令模板) → hotkey.list(快捷键绑定)。
    /// 模板/绑定两步都依赖 diag.commands，保证清单先产出。
    /// 全只读：无副作用，风险低危。</summary>
    private static WorkflowDefinition CreateCommandMap() => new()
    {
        Id = "system.command-map",
        Name = "能力面盘点",
        Description = "一键盘点 TT 精灵全部可用能力：CLI 命令清单（含风险/构建元数据）、命令模板（别名）、快捷键绑定。新手了解能力面的第一站，全只读。",
        Version = "1.0",
        Category = "系统维护",
        Keywords = new() {
            "命令", "能力", "盘点", "别名", "快捷键",
            "commands", "capabilities" },
        Parameters = new(),
        // 三步均为只读查询：清单 → 模板 / 绑定
        Steps = new()
        {
            new WorkflowStep
            {
                // cmds is the sole root. aliases and hotkeys both depend on it but not on each
                // other, giving a fan-out like the daily brief rather than a chain.
                Id = "cmds", Title = "命令清单", Command = "diag.commands"
            },
            new WorkflowStep
            {
                Id = "aliases", Title = "命令模板（别名）",
                DependsOn = new() { "cmds" }, Command = "alias.list"
            },
            new WorkflowStep
            {
                Id = "hotkeys", Title = "快捷键绑定",
                DependsOn = new() { "cmds" }, Command = "hotkey.list"
            }
        },
        Meta = new() { Source = "template", Confidence = WorkflowConfidence.Exact }
    };
}
