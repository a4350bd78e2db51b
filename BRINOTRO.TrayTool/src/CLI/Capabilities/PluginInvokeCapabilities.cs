/*
 * Implements the CLI commands that list, inspect, activate, deactivate, open, configure and run
 * quick actions on plugins held in PluginRegistry.Instance. Per-plugin commands derive from
 * PluginCommandBase, whose Resolve turns the positional "id" argument into a registry entry or an
 * InvalidParam failure. Calls into plugin objects go through WpfDispatch, and a
 * DispatcherUnavailableException is returned as a TargetUnavailable failure instead of escaping.
 * Results are judged from entry.Status and LastError. Where ValidateAsync is overridden it returns
 * a failure, an early Ok for a no-op, or null to continue, and InvokeAsync repeats the lookup and
 * checks itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Plugins;

namespace BRINOTRO.TrayTool.CLI.Capabilities
{
    /// <summary>
    /// 插件类命令的公共基类：提供插件 ID 参数与目标插件解析。
    /// <para>状态仅经插件原生 API 读取（doc 04 §11.7）：不自造并行状态，不依赖日志文本。</para>
    /// </summary>
    public abstract class PluginCommandBase : CliCapabilityBase
    {
        /// <summary>
        /// Expression-bodied, so each access builds a fresh ParamSpec and every subclass's
        /// Parameters array gets its own instance; Resolve and the dry runs read the value back
        /// through GetString("id").
        /// </summary>
        protected static ParamSpec IdParam => new ParamSpec
        {
            Name     = "id",
            Type     = CliParamType.String,
            Positional = true,
            Required = true,
            Help     = "插件 ID（用 plugin.list 查看）",
        };

        /// <summary>从调用参数解析目标插件；找不到返回 null 并给出失败（doc 05 §6.7）。</summary>
        protected (PluginEntry? Entry, CliResult? Fail) Resolve(CliInvocation inv)
        {
            // Exactly one side of the returned tuple is non-null: either the entry with a null
            // Fail, or a null entry with an InvalidParam failure that echoes the requested id;
            // callers test Fail first and then use Entry with the null-forgiving operator.
            var id = inv.Args.GetString("id");
            var entry = PluginRegistry.Instance.Get(id);
            if (entry == null)
                return (null, CliResult.Fail(CliCode.InvalidParam, CommandId,
                    $"未找到插件：{id}（用 plugin.list 查看）"));
            return (entry, null);
        }
    }

    // ================= plugin.list（只读）=================

    public sealed class PluginListCommand : CliCapabilityBase
    {
        public override string CommandId => "plugin.list";
        public override string Summary   => "列出全部插件及状态（只读）";

        public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        {
            var reg = PluginRegistry.Instance;
            // Each entry becomes an anonymous object; status is the enum name as text, and
            // hasBehavior is true only when the entry carries a plugin instance, which the control
            // commands require.
            var data = reg.GetAll().Select(e => new
            {
                id          = e.Descriptor.Id,
                displayName = e.Descriptor.DisplayName,
                status      = e.Status.ToString(),
                category    = e.Descriptor.Category,
                version     = e.Descriptor.Version,
                requiresFull = e.Descriptor.RequiresFull,
                hasBehavior  = e.Plugin != null,
            }).ToList();

            // The totals come from reg.Count and reg.ActiveCount rather than from the projected
            // list; with 5 plugins of which 2 are active the message reads 插件 5 个（运行中 2）.
            return Task.FromResult(CliResult.Ok(CommandId,
                $"插件 {reg.Count} 个（运行中 {reg.ActiveCount}）", new
                {
                    count       = reg.Count,
                    activeCount = reg.ActiveCount,
                    plugins     = data,
                }));
        }
    }

    // ================= plugin.info（只读）=================

    public sealed class PluginInfoCommand : PluginCommandBase
    {
        public override string CommandId => "plugin.info";
        public override string Summary   => "查看单个插件详情（只读）";

        public override IReadOnlyList<ParamSpec> Parameters => new[] { IdParam };

        public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        {
            var (entry, fail) = Resolve(inv);
            if (fail != null) return fail;

            var d = entry!.Descriptor;

            // 优先插件声明的快速操作（通知中心后续操作等）作为白名单子操作（doc 05 §5.2.3）
            List<object>? quickActions = null;
            // Only plugins implementing IPluginQuickActions get a list; for the rest quickActions
            // stays null.
            if (entry.Plugin is IPluginQuickActions qaProvider)
            {
                try
                {
                    // GetQuickActions, each GetIsEnabled call and the ToList all run inside the
                    // dispatched delegate, so the list is fully built there rather than enumerated
                    // lazily after the delegate returns.
                    quickActions = await WpfDispatch.InvokeAsync(() =>
                        qaProvider.GetQuickActions()
                            .Select(a => (object)new { label = a.Label, enabled = a.GetIsEnabled() })
                            .ToList());
                }
                catch (DispatcherUnavailableException)
                {
                    // A null here produces the same output field as a plugin without quick
                    // actions, so a null quickActions alone does not tell which case occurred.
                    quickActions = null; // 标"当前不可判断"
                }
            }

            // configurable only reports whether the plugin implements IPluginConfigurable; whether
            // configuration is allowed while active is decided later by plugin.config.
            return CliResult.Ok(CommandId, $"{d.DisplayName} [{entry.Status}]", new
            {
                id           = d.Id,
                displayName  = d.DisplayName,
                description  = d.Description,
                version      = d.Version,
                category     = d.Category,
                author       = d.Author,
                status       = entry.Status.ToString(),
                statusSummary = entry.StatusSummary,
                requiresFull = d.RequiresFull,
                hasBehavior  = entry.Plugin != null,
                configurable = entry.Plugin is IPluginConfigurable,
                quickActions,
                lastError    = entry.LastError,
            });
        }
    }

    // ================= plugin.on（正式类，预存档，doc 05 §5.6 #1 / §6.8）=================

    public sealed class PluginOnCommand : PluginCommandBase
    {
        public override string CommandId => "plugin.on";
        public override string Summary   => "激活插件";

        public override IReadOnlyList<ParamSpec> Parameters => new[] { IdParam };
        public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;
        public override bool Reversible => true;

        /// <summary>
        /// Four outcomes: unknown id gives InvalidParam, no plugin instance gives TargetUnavailable
        /// with the current status in the message, an already active plugin gives Ok without doing
        /// anything, and null lets activation proceed.
        /// </summary>
        public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
        {
            var (entry, fail) = Resolve(inv);
            if (fail != null) return Task.FromResult<CliResult?>(fail);

            if (entry!.Plugin == null)
                return Task.FromResult<CliResult?>(CliResult.Fail(CliCode.TargetUnavailable, CommandId,
                    $"插件 {entry.Descriptor.Id} 不可控制（无行为实现 / 规划中 / 构建未启用：{entry.Status}）"));

            if (entry.Status == PluginStatus.Active)
                return Task.FromResult<CliResult?>(CliResult.Ok(CommandId, $"{entry.Descriptor.DisplayName} 已在运行中"));

            return Task.FromResult<CliResult?>(null);
        }

        public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        {
            // The lookup and the null-plugin check are repeated here, so InvokeAsync returns a
            // failure on its own instead of dereferencing a missing plugin.
            var (entry, fail) = Resolve(inv);
            if (fail != null) return fail;
            if (entry!.Plugin == null)
                return CliResult.Fail(CliCode.TargetUnavailable, CommandId, "插件不可控制");

            // 激活在 UI 线程（doc 04 §11.2）：激活可能启动窗口 / 定时器 / 语音引擎，必须显式调度
            try
            {
                // ActivateAsync returns a task, so the delegate goes through InvokeTaskAsync
                // rather than InvokeAsync; exceptions other than DispatcherUnavailableException
                // from activation are not caught here and propagate to the caller.
                await WpfDispatch.InvokeTaskAsync(() => entry.Plugin.ActivateAsync());
            }
            catch (DispatcherUnavailableException ex)
            {
                return CliResult.Fail(CliCode.TargetUnavailable, CommandId, ex.Message);
            }

            // 以插件原生状态验证结果（doc 04 §16）：不自造状态、不信日志
            if (entry.Status != PluginStatus.Active)
                return CliResult.Fail(CliCode.ExecutionFailed, CommandId,
                    $"激活未成功（状态={entry.Status}{(entry.LastError != null ? "，" + entry.LastError : "")}）");

            // The undo string is the inverse command for the same id, for example plugin.on for id
            // X records "plugin.off X"; it is produced only after Status has been confirmed
            // Active.
            return CliResult.Undoable(CommandId, "plugin.off " + entry.Descriptor.Id, $"{entry.Descriptor.DisplayName} 已激活");
        }

        /// <summary>
        /// The preview uses the raw id argument without resolving it, so it is produced even when
        /// no plugin with that id exists.
        /// </summary>
        public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
            => Task.FromResult(CliResult.DryRunResult(CommandId,
                new[] { "将激活插件：" + inv.Args.GetString("id") }));
    }

    // ================= plugin.off（正式类，预存档，doc 05 §5.6 #1 / §6.8）=================

    public sealed class PluginOffCommand : PluginCommandBase
    {
        public override string CommandId => "plugin.off";
        public override string Summary   => "停用插件";

        public override IReadOnlyList<ParamSpec> Parameters => new[] { IdParam };
        public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;
        public override bool Reversible => true;

        public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
        {
            var (entry, fail) = Resolve(inv);
            if (fail != null) return Task.FromResult<CliResult?>(fail);

            // A missing plugin instance fails here before the status test, so a plugin that is not
            // controllable is reported as such rather than as already stopped.
            if (entry!.Plugin == null)
                return Task.FromResult<CliResult?>(CliResult.Fail(CliCode.TargetUnavailable, CommandId,
                    "插件不可控制"));

            // 本来就没在运行 → 幂等成功（doc 05 §6.3 幂等性）
            if (entry.Status != PluginStatus.Active)
                return Task.FromResult<CliResult?>(CliResult.Ok(CommandId, $"{entry.Descriptor.DisplayName} 当前未运行"));

            return Task.FromResult<CliResult?>(null);
        }

        public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        {
            var (entry, fail) = Resolve(inv);
            if (fail != null) return fail;
            if (entry!.Plugin == null)
                return CliResult.Fail(CliCode.TargetUnavailable, CommandId, "插件不可控制");

            // 真正的停用路径：DeactivateAsync 会释放窗口 / 定时器 / 后台资源并置 Status（doc 04 §11.5/§11.7）
            try
            {
                // Unlike plugin.on, Status is not re-checked after deactivation; success here
                // means only that DeactivateAsync completed without throwing.
                await WpfDispatch.InvokeTaskAsync(() => entry.Plugin.DeactivateAsync());
            }
            catch (DispatcherUnavailableException ex)
            {
                return CliResult.Fail(CliCode.TargetUnavailable, CommandId, ex.Message);
            }

            // The undo string restores the plugin with plugin.on and the same id.
            return CliResult.Undoable(CommandId, "plugin.on " + entry.Descriptor.Id, $"{entry.Descriptor.DisplayName} 已停用");
        }

        /// <summary>
        /// Like the activation preview, this uses the unresolved id argument.
        /// </summary>
        public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
            => Task.FromResult(CliResult.DryRunResult(CommandId,
                new[] { "将停用插件：" + inv.Args.GetString("id") }));
    }

    // ================= plugin.open / plugin.config / plugin.action（doc 05 §5.6 §C #2）=================

    /// <summary>打开/聚焦插件主窗口（调用插件原生 <see cref="IPlugin.OpenWindow"/>）。</summary>
    public sealed class PluginOpenCommand : PluginCommandBase
    {
        public override string CommandId => "plugin.open";
        public override string Summary   => "打开/聚焦插件主窗口";

        public override IReadOnlyList<ParamSpec> Parameters => new[] { IdParam };

        public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        {
            var (entry, fail) = Resolve(inv);
            if (fail != null) return fail;
            if (entry!.Plugin == null)
                return CliResult.Fail(CliCode.TargetUnavailable, CommandId, "插件不可控制");
            // Opening requires an active plugin; any other status fails with a hint naming the
            // plugin.on command for this id.
            if (entry.Status != PluginStatus.Active)
                return CliResult.Fail(CliCode.TargetUnavailable, CommandId,
                    $"插件未激活（状态={entry.Status}），请先 plugin.on {entry.Descriptor.Id}");

            try
            {
                // OpenWindow is dispatched through InvokeAsync rather than called on the CLI
                // thread.
                await WpfDispatch.InvokeAsync(() => entry.Plugin.OpenWindow());
            }
            catch (DispatcherUnavailableException ex)
            {
                return CliResult.Fail(CliCode.TargetUnavailable, CommandId, ex.Message);
            }
            return CliResult.Ok(CommandId, "已打开 " + entry.Descriptor.DisplayName);
        }
    }

    /// <summary>打开插件配置窗口（调用插件 <see cref="IPluginConfigurable.OpenConfigWindow"/>，doc 05 §5.2.3 #9）。
    /// 插件未声明可配置、或当前运行中不允许改配置时温和拒绝（返回统一失败结果）。</summary>
    public sealed class PluginConfigCommand : PluginCommandBase
    {
        public override string CommandId => "plugin.config";
        public override string Summary   => "打开插件配置窗口（需插件支持）";

        public override IReadOnlyList<ParamSpec> Parameters => new[] { IdParam };

        public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        {
            var (entry, fail) = Resolve(inv);
            if (fail != null) return fail;
            var plugin = entry!.Plugin;
            // The is-not pattern is also true for a null plugin, so entries without an instance
            // take this failure branch too.
            if (plugin is not IPluginConfigurable cfgHost)
                return CliResult.Fail(CliCode.TargetUnavailable, CommandId,
                    "插件 " + entry.Descriptor.Id + " 不支持配置窗口");
            // Only the active-and-not-allowed combination is refused; an inactive plugin that
            // implements IPluginConfigurable passes this check regardless of
            // CanConfigureWhileActive.
            if (entry.Status == PluginStatus.Active && !cfgHost.CanConfigureWhileActive)
                return CliResult.Fail(CliCode.TargetUnavailable, CommandId,
                    "该插件在运行中不允许修改配置，请先 plugin.off");

            try
            {
                await WpfDispatch.InvokeAsync(() => cfgHost.OpenConfigWindow());
            }
            catch (DispatcherUnavailableException ex)
            {
                return CliResult.Fail(CliCode.TargetUnavailable, CommandId, ex.Message);
            }
            return CliResult.Ok(CommandId, "已打开 " + entry.Descriptor.DisplayName + " 配置窗口");
        }
    }

    /// <summary>执行插件声明的快速操作（doc 04 §11.8 后续操作标准形态，doc 05 §5.2.3 #7 白名单子操作）。
    /// 操作标签大小写不敏感；插件未声明 / 标签不存在 / 当前不可用均温和拒绝，绝不"凭路由硬跑"（doc 05 §4.3）。</summary>
    public sealed class PluginActionCommand : PluginCommandBase
    {
        public override string CommandId => "plugin.action";
        public override string Summary   => "执行插件快速操作（plugin.info 查看可用操作）";

        // 一般是"重新派送"这类中风险写操作（doc 05 §6.2 2.2）
        public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;

        /// <summary>
        /// Two required positional parameters, with id first and action second.
        /// </summary>
        public override IReadOnlyList<ParamSpec> Parameters => new[]
        {
            IdParam,
            new ParamSpec
            {
                Name        = "action",
                Type        = CliParamType.String,
                Positional  = true,
                Required    = true,
                Help        = "操作标签（大小写不敏感，用 plugin.info <id> 查看）",
            },
        };

        /// <summary>
        /// Only the interface is checked here; the label is checked in InvokeAsync because it needs
        /// the action list read through the dispatcher.
        /// </summary>
        public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
        {
            var (entry, fail) = Resolve(inv);
            if (fail != null) return Task.FromResult<CliResult?>(fail);
            if (entry!.Plugin is not IPluginQuickActions)
                return Task.FromResult<CliResult?>(CliResult.Fail(CliCode.TargetUnavailable, CommandId,
                    "插件 " + entry.Descriptor.Id + " 不提供快速操作"));
            return Task.FromResult<CliResult?>(null);
        }

        public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        {
            var (entry, fail) = Resolve(inv);
            if (fail != null) return fail;
            if (entry!.Plugin is not IPluginQuickActions host)
                return CliResult.Fail(CliCode.TargetUnavailable, CommandId, "插件不提供快速操作");

            var label = inv.Args.GetString("action");
            try
            {
                // Lookup, enabled check and Execute share one dispatched delegate, and the
                // CliResult built inside it is what the command returns.
                return await WpfDispatch.InvokeAsync(() =>
                {
                    var actions = host.GetQuickActions();
                    // Matching ignores case, so "resend" finds an action labelled "Resend"; if two
                    // labels differ only by case, the first in list order is used.
                    var act = actions.FirstOrDefault(a => a.Label.Equals(label, StringComparison.OrdinalIgnoreCase));
                    if (act == null)
                    {
                        // The failure lists every declared label joined by " | ", for example
                        // labels A and B give "A | B"; an empty list shows a placeholder instead.
                        var avail = actions.Count > 0 ? string.Join(" | ", actions.Select(a => a.Label)) : "（无可用操作）";
                        return CliResult.Fail(CliCode.InvalidParam, CommandId,
                            "未找到操作「" + label + "」。可用：" + avail);
                    }
                    // A declared but disabled action is refused with TargetUnavailable, which is
                    // distinct from the InvalidParam given for an unknown label.
                    if (!act.GetIsEnabled())
                        return CliResult.Fail(CliCode.TargetUnavailable, CommandId,
                            "操作「" + act.Label + "」当前不可用");
                    // Execute is called synchronously inside the delegate; any exception it throws
                    // is not caught by this method.
                    act.Execute();
                    return CliResult.Ok(CommandId, "已执行 " + entry.Descriptor.DisplayName + " · " + act.Label);
                });
            }
            catch (DispatcherUnavailableException ex)
            {
                return CliResult.Fail(CliCode.TargetUnavailable, CommandId, ex.Message);
            }
        }

        /// <summary>
        /// The preview echoes both raw arguments without checking that the plugin or the action
        /// exists.
        /// </summary>
        public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
            => Task.FromResult(CliResult.DryRunResult(CommandId,
                new[] { "将执行插件 " + inv.Args.GetString("id") + " 的操作：" + inv.Args.GetString("action") }));
    }
}
