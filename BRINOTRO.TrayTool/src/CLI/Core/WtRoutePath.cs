namespace BRINOTRO.TrayTool.CLI.Core;

/// <summary>Wt 语音指令执行通道。</summary>
public enum WtRoutePath
{
    /// <summary>
    /// 外部 CLI 通路（默认）：走 WtCliBridge 轻量桥接 CliCommandRegistry 直接命令 + 别名执行。
    /// </summary>
    ExternalCli,

    /// <summary>
    /// 内部 AgenticAi 代理通路（预留）。
    /// 未接通前 IsAvailable=false，路由器自动退回 ExternalCli。
    /// </summary>
    InternalAgent,
}
