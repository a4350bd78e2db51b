/*
 * Exposes two CLI capabilities over the CompanionRunner registry: one lists registered external
 * programs, and the other runs a whitelisted subcommand of one. The run command divides its work
 * by stage. ValidateAsync rejects bad input by returning an error result, and null means proceed.
 * DryRunAsync describes the plan without launching anything. InvokeAsync hands the arguments to
 * CompanionRunner.RunAsync and maps the outcome to a CliResult. Listing is marked low risk;
 * running is marked high risk and not reversible.
 */
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Interop;

// ═══════════════════════════════════════════════════════════════════
//  友伴智能体 —— Agent 轨道对外入口
//
//  与 ctl.* 的边界（必须一起说明——这是安全模型的一半）：
//    ctl.*       操作 TrayTool 自身，安全做在【工具内部】，无法绕过；
//    companion.* 启动【TrayTool 之外的程序】，那边的安全是它自己做的，
//                这一层能提供的只有白名单 + 超时 + 串行 + 审计。
//  一句话：companion.* 物理上做不到 ctl.* 那种"自己管着自己的安全"，
//          所以更严格、永远是高风险。
// ═══════════════════════════════════════════════════════════════════

/// <summary>列出已登记的友伴。</summary>
public sealed class CompanionListCommand : CliCapabilityBase
{
    public override string CommandId => "companion.list";
    public override string Summary => "列出已登记的友伴智能体（Codex / Hermes / workbuddy 等）及其可用子命令";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Low;

    /// <summary>
    /// available is checked with File.Exists on every call, so a program removed after registration
    /// shows as unavailable. A blank display name falls back to the id.
    /// </summary>
    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var list = CompanionRunner.List()
            .Select(s => new
            {
                id = s.Id,
                displayName = string.IsNullOrWhiteSpace(s.DisplayName) ? s.Id : s.DisplayName,
                available = File.Exists(s.ExecutablePath),
                subcommands = s.AllowedSubcommands,
                timeoutMs = s.TimeoutMs,
            })
            .ToList();

        TtLogChannel.Interop.Debug($"companion.list → {list.Count} 项", nameof(InvokeAsync));

        return Task.FromResult(new CliResult
        {
            Success   = true,
            Code      = 0,
            Command   = CommandId,
            Message   = list.Count == 0 ? "尚未登记任何友伴智能体" : $"已登记 {list.Count} 个友伴智能体",
            Data      = new { count = list.Count, items = list },
        });
    }
}

/// <summary>调用指定友伴执行子命令。</summary>
/// <remarks>
/// 这一层的安全做不到 ctl.* 那种"边缘强制"——它只能挑哪个外部程序、执行哪些子命令，
/// 具体怎么安全用那些参数由外部程序自己负责。所以它的防线是结构性的：
/// ① 白名单（只有登记过、且子命令在白名单内才允许）；
/// ② 超时（到时强制结束，绝不悬挂）；③ 串行（同一时刻只跑一个，防并发打爆）；
/// ④ 审计（是否通过 Dispatcher 走那条线，由调用方把关——MCP 适配器必须走）。
/// </remarks>
public sealed class CompanionRunCommand : CliCapabilityBase
{
    public override string CommandId => "companion.run";
    public override string Summary => "调用友伴智能体执行子命令（启动外部进程，高风险）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.High;
    public override bool Reversible => false;
    public override CliExecutionKind ExecutionKind => CliExecutionKind.Sync;

    /// <summary>
    /// Min and Max on timeout are declared in this spec. InvokeAsync treats an absent or
    /// non-positive value as no override.
    /// </summary>
    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "id",  Type = CliParamType.String, Required = true, Positional = true,
                        Help = "友伴标识（须已登记，见 companion.list）" },
        new ParamSpec { Name = "sub", Type = CliParamType.String, Required = true, Positional = true,
                        Help = "子命令（须在该友伴的白名单内）" },
        new ParamSpec { Name = "args", Type = CliParamType.String, Required = false,
                        Help = "附加参数，空格分隔（逐项传递，不经 shell 解析）" },
        new ParamSpec { Name = "timeout", Type = CliParamType.Int, Required = false,
                        Min = 1000, Max = 600000,
                        Help = "超时毫秒（1000–600000）；缺省用该友伴的默认值" },
    };

    /// <summary>
    /// Checks run in a fixed order: id, sub, registration, whitelist, then executable on disk. The
    /// first failure is returned; null signals that invocation may proceed.
    /// </summary>
    public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var id  = inv.Args.GetString("id", "");
        var sub = inv.Args.GetString("sub", "");

        if (string.IsNullOrWhiteSpace(id))
            return Task.FromResult<CliResult?>(Err(CliCode.MissingParam, "缺少友伴标识 id"));
        if (string.IsNullOrWhiteSpace(sub))
            return Task.FromResult<CliResult?>(Err(CliCode.MissingParam, "缺少子命令 sub"));

        var spec = CompanionRunner.Get(id);
        if (spec is null)
        {
            return Task.FromResult<CliResult?>(
                Err(CliCode.TargetUnavailable, $"友伴未登记：{id}（可用：{string.Join(", ", CompanionRunner.List().Select(s => s.Id))}）"));
        }
        // Whitelist matching ignores case, so "Run" passes when "run" is registered.
        if (!spec.AllowedSubcommands.Contains(sub, StringComparer.OrdinalIgnoreCase))
        {
            return Task.FromResult<CliResult?>(
                Err(CliCode.PermissionDenied, $"子命令不在白名单：{sub}（允许：{string.Join(", ", spec.AllowedSubcommands)}）"));
        }

        // An unregistered id and a missing executable share the TargetUnavailable code and are
        // told apart only by the message.
        if (!File.Exists(spec.ExecutablePath))
        {
            return Task.FromResult<CliResult?>(
                Err(CliCode.TargetUnavailable, $"友伴可执行文件不存在，请检查配置：{id}"));
        }

        return Task.FromResult<CliResult?>(null);
    }

    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // A missing id or sub becomes "?", so a dry run still produces a readable plan even
        // without validation.
        var id   = inv.Args.GetString("id", "");
        if (string.IsNullOrWhiteSpace(id)) id = "?";
        var sub  = inv.Args.GetString("sub", "");
        if (string.IsNullOrWhiteSpace(sub)) sub = "?";
        var args = inv.Args.GetString("args", "");
        var spec = CompanionRunner.Get(id);
        var name = spec is null || string.IsNullOrWhiteSpace(spec.DisplayName) ? id : spec.DisplayName;
        // Timeout precedence is the explicit argument, then the registered default, then 120000 ms
        // when the id is unknown. The plan shows whole seconds by integer division, so 1500 ms
        // reads as 1 second.
        var timeout = inv.Args.GetInt("timeout", spec?.TimeoutMs ?? 120_000);

        var plan = new List<string>
        {
            $"将启动外部程序「{name}」并执行子命令 {sub}",
            string.IsNullOrWhiteSpace(args) ? "不传附加参数" : $"附加参数：{args}",
            $"最长等待 {timeout / 1000} 秒，超时会强制结束该程序",
            "该程序的输出将作为文本返回，TrayTool 不会执行其中的任何指令",
            "此操作不可撤销：外部程序造成的更改需由你自行处理",
        };

        return Task.FromResult(new CliResult
        {
            Success = true,
            Code    = 0,
            Command = CommandId,
            DryRun  = true,
            Message = $"将调用「{name}」执行 {sub}",
            Plan    = plan,
        });
    }

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var id   = inv.Args.GetString("id", "");
        var sub  = inv.Args.GetString("sub", "");
        var args = inv.Args.GetString("args", "");
        int timeout = inv.Args.GetInt("timeout", 0);

        // Zero means no timeout argument was given; null lets CompanionRunner use the companion's
        // own default.
        int? t = timeout > 0 ? timeout : null;

        // Arguments split on single spaces with empty entries dropped, so "a  b" gives two items.
        // Quotes are not interpreted, so a quoted "x y" also becomes two items.
        var result = await CompanionRunner.RunAsync(
            id, sub, string.IsNullOrWhiteSpace(args) ? [] : args.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            t, onOutput: null, ct).ConfigureAwait(false);

        // A runner exit code of -2 is reported as Timeout, and any other failure as
        // ExecutionFailed. Stdout, stderr and trace are returned in Data whether or not the run
        // succeeded.
        return new CliResult
        {
            Success = result.Success,
            Code    = result.Success ? 0 : (result.ExitCode == -2 ? CliCode.Timeout : CliCode.ExecutionFailed),
            Command = CommandId,
            Message = result.Success
                ? $"「{id}」执行完成（{result.ElapsedMs}ms）"
                : $"「{id}」执行失败：{result.Error}",
            Data    = new
            {
                id,
                sub,
                exitCode  = result.ExitCode,
                elapsedMs = result.ElapsedMs,
                stdout    = result.StdOut,
                stderr    = result.StdErr,
                trace     = result.Trace,
            },
        };
    }

    /// <summary>
    /// Builds a failed result tagged with this command's id; it is used only by ValidateAsync.
    /// </summary>
    private CliResult Err(int code, string msg) => new()
    {
        Success = false, Code = code, Command = CommandId, Message = msg,
    };
}
