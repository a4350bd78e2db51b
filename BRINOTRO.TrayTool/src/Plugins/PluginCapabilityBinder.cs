/*
 * Validates a plugin's CLI commands and registers them in CliCommandRegistry, with the plugin id
 * as owner, then revokes them when asked. Bind rejects a blank id and passes any object that is
 * not an IPluginCapabilityProvider with Ok(0). Under BindGate it checks for existing ownership,
 * then normalizes and checks the namespace, reads the capability list and checks every entry, and
 * only after that calls RegisterOwned. Each failure ends in a milestone Fail and a Fail result,
 * and no exception leaves Bind or Unbind. Unbind takes the same lock, so a bind and an unbind
 * never overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Plugins;

/// <summary>
/// 插件在线态 ↔ 能力面注册表 的自动绑定器：
/// 插件进入 Active 即上线能力面，解绑即下线。
/// 失败隔离：任何异常不向外抛出——绑定失败仅降级为"插件在线但无能力面"并记 ERR，绝不影响 Active 态。
/// </summary>
public static class PluginCapabilityBinder
{
    /// <summary>
    /// 宿主保留子域——插件 CapabilityNamespace 不得与之冲突（否则命令前缀被劫持）。
    /// </summary>
    public static readonly IReadOnlyList<string> ReservedNamespaces = new[]
    {
        "ui", "plugin", "config", "hotkey", "diag", "ttnet", "wt", "agent", "alias",
        "gateway", "status", "batch", "library", "plugincenter", "sprite", "workflow", "mcp",
        "edition", "market", "launcher", "companion", "flow", "remote"
    };

    /// <summary>子域命名规则：小写字母开头，仅含小写字母/数字/连字符，长度 2–32。</summary>
    private static readonly System.Text.RegularExpressions.Regex NamespacePattern =
        new(@"^[a-z][a-z0-9-]{1,31}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>绑定门闩：串行化并发的绑定/解绑请求。</summary>
    private static readonly object BindGate = new();

    /// <summary>
    /// 绑定插件能力面（插件进入 Active 时调用）：枚举 → 校验 → 注册。
    /// 非 IPluginCapabilityProvider 视为纯插件，安静返回成功（钩子零侵入 + 向后兼容）。
    /// </summary>
    public static PluginCapabilityBindResult Bind(string pluginId, object plugin)
    {
        // The id is the ownership key given to GetOwnedCommands and RegisterOwned, so a null or
        // whitespace id fails before the plugin is looked at.
        if (string.IsNullOrWhiteSpace(pluginId))
            return PluginCapabilityBindResult.Fail("插件标识为空");

        // A null plugin also fails this type test, so it returns Ok(0) just like a plain plugin.
        if (plugin is not IPluginCapabilityProvider provider)
            return PluginCapabilityBindResult.Ok(0);   // 纯插件，无能力面，静默通过

        lock (BindGate)
        {
            // 幂等：已上线则跳过重复绑定
            var existing = CliCommandRegistry.Instance.GetOwnedCommands(pluginId);
            // The idempotency check uses only the owner id. Once a plugin owns any commands, its
            // current count is returned and GetCapabilities is not called again, so a changed list
            // only takes effect after Unbind.
            if (existing.Count > 0)
            {
                TtLogChannel.Plugin.Debug($"插件 {pluginId} 能力面已在线（{existing.Count} 条），跳过重复绑定", "Bind");
                return PluginCapabilityBindResult.Ok(existing.Count);
            }

            // Every exit path inside the using calls ms.Ok or ms.Fail before the milestone is
            // disposed.
            using var ms = TtMilestone.Begin(TtLogChannelId.Plugin, "能力面绑定", pluginId);
            try
            {
                // Lowercasing happens before the pattern check, so " Warden " becomes "warden" and
                // passes. A null namespace becomes empty and fails the pattern.
                var ns = (provider.CapabilityNamespace ?? string.Empty).Trim().ToLowerInvariant();

                // The pattern needs one a–z letter followed by 1–31 characters from a–z, 0–9 or
                // '-'. That gives 2–32 in all: "w" fails as too short, "9x" fails on its first
                // character, and "my-tool" passes.
                if (!NamespacePattern.IsMatch(ns))
                {
                    var err = $"子域非法：'{ns}'（要求：小写字母开头，仅含小写字母/数字/连字符，长度 2–32）";
                    ms.Fail(err);
                    return PluginCapabilityBindResult.Fail(err);
                }

                // A plugin naming itself "plugin" is refused here, so it cannot register commands
                // under the host's "plugin." prefix.
                if (ReservedNamespaces.Contains(ns, StringComparer.OrdinalIgnoreCase))
                {
                    var err = $"子域 '{ns}' 为宿主保留，插件不得占用";
                    ms.Fail(err);
                    return PluginCapabilityBindResult.Fail(err);
                }

                IReadOnlyList<ICliCapability> capabilities;
                // This inner try gives an exception from GetCapabilities its own message and log
                // entry before the outer catch could take it.
                try
                {
                    capabilities = provider.GetCapabilities() ?? Array.Empty<ICliCapability>();
                }
                catch (Exception enumEx)
                {
                    var err = $"GetCapabilities 抛出异常：{enumEx.Message}";
                    ms.Fail(err);
                    TtLogChannel.Plugin.Exception(enumEx, $"插件 {pluginId} 能力面获取失败", "Bind");
                    return PluginCapabilityBindResult.Fail(err);
                }

                // 空能力面：当前无动态命令 —— 视为合法，状态保持 Active
                if (capabilities.Count == 0)
                {
                    ms.Ok("能力面为空");
                    return PluginCapabilityBindResult.Ok(0);
                }

                // The prefix keeps the dot, so namespace "warden" rejects "wardenx.rules" but
                // accepts "warden.rules".
                var prefix = ns + ".";
                var localIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var cap in capabilities)
                {
                    if (cap == null)
                    {
                        const string err = "能力清单含 null 项";
                        ms.Fail(err);
                        return PluginCapabilityBindResult.Fail(err);
                    }

                    // The trimmed, lowercased id is used only by these checks. RegisterOwned
                    // receives the capability objects as the plugin supplied them.
                    var id = (cap.CommandId ?? string.Empty).Trim().ToLowerInvariant();
                    if (!id.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        var err = $"命令 '{id}' 未使用子域前缀 '{prefix}'";
                        ms.Fail(err);
                        return PluginCapabilityBindResult.Fail(err);
                    }
                    // The set ignores case, so "warden.Rules" and "warden.rules" count as
                    // duplicates.
                    if (!localIds.Add(id))
                    {
                        var err = $"批内重复命令：'{id}'";
                        ms.Fail(err);
                        return PluginCapabilityBindResult.Fail(err);
                    }
                }

                // No command is registered until every entry has passed, so one bad entry leaves
                // the plugin with no commands at all. A clash with a command already in the
                // registry is reported through conflicting.
                if (!CliCommandRegistry.Instance.RegisterOwned(pluginId, capabilities, out var conflicting))
                {
                    var err = $"命令 ID 与已注册命令冲突：'{conflicting}'";
                    ms.Fail(err);
                    return PluginCapabilityBindResult.Fail(err);
                }

                ms.Ok($"{capabilities.Count} 条 · 子域 {ns}");
                TtLogChannel.Plugin.Info($"插件 {pluginId} 能力面上线：{capabilities.Count} 条（{ns}.*）", "Bind");
                return PluginCapabilityBindResult.Ok(capabilities.Count);
            }
            catch (Exception ex)
            {
                // Any other exception, for example from the registry, becomes a Fail result with
                // its message, and the plugin's status is left as it was.
                ms.Fail(ex.Message);
                TtLogChannel.Plugin.Exception(ex, $"插件 {pluginId} 能力面绑定异常", "Bind");
                return PluginCapabilityBindResult.Fail(ex.Message);
            }
        }
    }

    /// <summary>解绑能力面（插件退出 Active 态时调用）：撤销所有权归属的命令。</summary>
    public static int Unbind(string pluginId)
    {
        // A blank id removes nothing and returns 0 without taking the lock.
        if (string.IsNullOrWhiteSpace(pluginId)) return 0;
        try
        {
            int removed;
            // Only the registry call is inside the lock; the milestone and logging happen after it
            // is released.
            lock (BindGate)
            {
                removed = CliCommandRegistry.Instance.UnregisterOwner(pluginId);
            }

            // Unbinding a plain plugin, or one already unbound, removes 0 and writes no milestone
            // or log.
            if (removed > 0)
            {
                TtMilestone.Mark(TtLogChannelId.Plugin, "能力面解绑", TtMilestoneState.Ok, $"{pluginId} · {removed} 条");
                TtLogChannel.Plugin.Info($"插件 {pluginId} 能力面下线：{removed} 条", "Unbind");
            }
            return removed;
        }
        catch (Exception ex)
        {
            // After an exception the return is 0, so the caller cannot tell a failed unbind from a
            // plugin that owned nothing.
            TtLogChannel.Plugin.Exception(ex, $"插件 {pluginId} 能力面解绑异常", "Unbind");
            return 0;
        }
    }

    /// <summary>查询某插件当前在线的能力命令（管理视图只读用）。</summary>
    public static IReadOnlyList<string> CommandsOf(string pluginId)
    {
        // Any registry exception gives an empty list instead of reaching the management view.
        try
        {
            return CliCommandRegistry.Instance.GetOwnedCommands(pluginId);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
