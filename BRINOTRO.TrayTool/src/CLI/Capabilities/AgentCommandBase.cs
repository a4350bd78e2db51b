using BRINOTRO.TrayTool.CLI.Contracts;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>
/// Agent 类能力的共同基类：要求 Full 构建。
/// </summary>
public abstract class AgentCommandBase : CliCapabilityBase
{
    /// <summary>
    /// Every agent capability needs the Full build, with no override in between.
    /// </summary>
    public override CliBuildRequirement RequiredBuild => CliBuildRequirement.Full;
}
