using System.Collections.Generic;
using BRINOTRO.TrayTool.CLI.Contracts;

namespace BRINOTRO.TrayTool.Plugins;

/// <summary>
/// 插件能力面声明（可选能力接口）：插件若要上线 CLI / 工具面，实现本接口即可。
/// <list type="bullet">
/// <item>实现 → 插件 Active 时自动注册能力面（<see cref="PluginCapabilityBinder"/>）；插件停用时自动撤销。</item>
/// <item>未实现 → 纯插件，行为完全不变（向后兼容）；绑定器视为合法空能力面。</item>
/// </list>
/// </summary>
public interface IPluginCapabilityProvider
{
    /// <summary>能力子域名：小写字母开头，仅允许小写字母/数字/连字符，长度 2–32；全局唯一（撞名拒绝绑定）。</summary>
    string CapabilityNamespace { get; }

    /// <summary>
    /// 能力清单（CommandId 须以 "{CapabilityNamespace}." 为前缀，如 "warden.rules"）。
    /// 插件停用/解绑后，<see cref="PluginCapabilityBinder.Unbind"/> 会撤销该插件注册的全部命令。
    /// </summary>
    IReadOnlyList<ICliCapability> GetCapabilities();
}
