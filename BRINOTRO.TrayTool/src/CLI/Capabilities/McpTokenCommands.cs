/*
 * Three access-token commands over McpTokenStore. list reports each token's derived status, issue
 * validates a name and creates a token whose secret appears only in this result, and revoke marks
 * a token by name. Their shared base requires the full build and sets ExternalExposable to false
 * for all three. Issue and revoke are Mid risk, and their dry runs describe the effect without
 * touching the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Bridge.Mcp;
using BRINOTRO.TrayTool.CLI.Contracts;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>
/// 对外访问令牌类 CLI 命令典：
/// list 清单 · issue 签发（原文一次）· revoke 撤销（写动作中风险）。
///
/// 设计要点：
///   - 全 RequiredBuild=Full
///   - ExternalExposable=false（令牌管理不得被任何 http 调用者绕过用户确认铸造）
///   - 原文密钥只经本次结果返回
/// </summary>
public abstract class McpTokenCommandBase : CliCapabilityBase
{
    public override CliBuildRequirement RequiredBuild => CliBuildRequirement.Full;
    public override bool ExternalExposable => false;   // 管理动作不得经网络暴露
}

public sealed class McpTokenListCommand : McpTokenCommandBase
{
    public override string CommandId => "mcp.token.list";
    public override string Summary => "对外访问令牌清单（MCP HTTP 通道的来源登记，含状态与最近使用）";

    public override Task<CliResult> InvokeAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
    {
        // entries below is a deferred Select, so statuses are computed when Data is enumerated,
        // not at this point.
        var all = McpTokenStore.List();
        // Status is decided in order. Revoked wins even over an expired date. Otherwise, expired
        // needs a non-null ExpiresAt that DateTime.TryParse accepts and that is earlier than local
        // DateTime.Now, so an unparseable date shows as active.
        var data = new
        {
            store = McpTokenStore.StorePath,
            total = all.Count,
            entries = all.Select(t => new {
                name = t.Name,
                status = t.Revoked ? "revoked"
                       : t.ExpiresAt != null && DateTime.TryParse(t.ExpiresAt, out var e) && DateTime.Now > e ? "expired"
                       : "active",
                issued = t.IssuedAt,
                expires = t.ExpiresAt ?? "(永久)",
                lastUsed = t.LastUsedAt ?? "(未使用)",
            }),
        };
        return Task.FromResult(CliResult.Ok(CommandId, $"对外访问令牌 × {all.Count}", data));
    }
}

public sealed class McpTokenIssueCommand : McpTokenCommandBase
{
    public override string CommandId => "mcp.token.issue";
    public override string Summary => "签发对外访问令牌（原文仅显示一次；限期或永久）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;   // 新增发放凭据 = 改变授权格局

    /// <summary>
    /// The default of 30 days appears in the help text, in InvokeAsync and in DryRunAsync, so all
    /// three must change together.
    /// </summary>
    public override IReadOnlyList<ParamSpec> Parameters { get; } = new[]
    {
        new ParamSpec { Name = "name", Type = CliParamType.String, Positional = true, Required = true,
            Help = "来源登记名（3–32 位小写字母/数字/连字符；审计 srcName 贯通用）" },
        new ParamSpec { Name = "days", Type = CliParamType.Int, Required = false,
            Help = $"有效期天数（默认 {30}；0 = 永久）" },
    };

    public override Task<CliResult?> ValidateAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
    {
        var name = inv.Args.GetString("name", "");
        // Returning null lets the call proceed; the name rules themselves live in
        // McpTokenStore.IsValidName.
        return Task.FromResult(McpTokenStore.IsValidName(name)
            ? null
            : CliResult.Fail(CliCode.InvalidParam, CommandId, $"令牌名非法：{name}（要求 3–32 位小写字母/数字/连字符，字母或数字开头）"));
    }

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
    {
        var name = inv.Args.GetString("name", "");
        // Per the help text, 0 means a permanent token; the dry run describes any value not above
        // 0 as permanent.
        var days = inv.Args.GetInt("days", 30);
        var (entry, secret, err) = McpTokenStore.Issue(name, days);
        // Issue reports failure through a null entry, and err may then be null too, hence the
        // generic fallback message.
        if (entry == null)
            return CliResult.Fail(CliCode.ExecutionFailed, CommandId, err ?? "签发失败");
        // The secret goes only into Data here, and a null ExpiresAt is shown as permanent.
        return CliResult.Ok(CommandId,
            $"令牌已签发：{entry.Name}（{entry.ExpiresAt ?? "永久"}）。原文仅此一次显示，请立即保存。",
            new { name = entry.Name, expires = entry.ExpiresAt ?? "(永久)", token = secret });
    }

    public override Task<CliResult> DryRunAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
    {
        var name = inv.Args.GetString("name", "");
        var days = inv.Args.GetInt("days", 30);
        // Only StorePath is read from the store; nothing is generated or written.
        return Task.FromResult(CliResult.DryRunResult(CommandId, new[]
        {
            $"将签发对外访问令牌：{name}（{(days > 0 ? $"{days} 天后过期" : "永久")}）",
            "将生成 ttk_ 前缀高熵随机令牌；仅 SHA-256 哈希落盘（" + McpTokenStore.StorePath + "）",
            "原文将在执行结果中一次性返回——错过只能 revoke + issue 重签",
        }, "签发干跑预览"));
    }
}

public sealed class McpTokenRevokeCommand : McpTokenCommandBase
{
    public override string CommandId => "mcp.token.revoke";
    public override string Summary => "撤销对外访问令牌（即时生效，无需重启 HTTP 通道）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;

    public override IReadOnlyList<ParamSpec> Parameters { get; } = new[]
    {
        new ParamSpec { Name = "name", Type = CliParamType.String, Positional = true, Required = true,
            Help = "来源登记名（mcp.token.list 查看全部）" },
    };

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
    {
        var name = inv.Args.GetString("name", "");
        // A non-null string from Revoke is the error message and fails the call; null counts as
        // success.
        var err = McpTokenStore.Revoke(name);
        return err != null
            ? CliResult.Fail(CliCode.ExecutionFailed, CommandId, err)
            : CliResult.Ok(CommandId, $"令牌已撤销：{name}（立即生效；该来源的后续请求将被拒并留痕）");
    }

    public override Task<CliResult> DryRunAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
    {
        var name = inv.Args.GetString("name", "");
        return Task.FromResult(CliResult.DryRunResult(CommandId, new[]
        {
            $"将撤销对外访问令牌：{name}",
            "撤销即时生效——该来源的后续 HTTP 请求将以 401/auth_revoked 被拒并留痕",
            "（幂等：重复撤销视为成功）",
        }, "撤销干跑预览"));
    }
}
