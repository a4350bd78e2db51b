namespace BRINOTRO.TrayTool.CLI.Core;

/// <summary>Wt 语音指令路由结果类型 — 区分"已执行"/"未匹配"两种状态。</summary>
public enum WtRouteKind
{
    /// <summary>命中 → 已执行。Result 字段含执行结果。</summary>
    Executed,

    /// <summary>无 CLI 匹配，建议降级处理。</summary>
    NoMatch,
}

/// <summary>
/// 路由器使用的目标抽象 — 与具体执行通路解耦（外部 CLI / AgenticAi 内部代理）。
/// 统一接口：给定文本，返回路由结果。
/// </summary>
public interface IWtCommandRoute
{
    /// <summary>通路类型标识</summary>
    WtRoutePath Path { get; }

    /// <summary>当前通路是否已接通（骨架阶段返回 false 的通路视为不可用）</summary>
    bool IsAvailable { get; }

    /// <summary>
    /// 处理语音转写文本 —— 路由+执行或降级决策。
    /// </summary>
    Task<WtRouteOutcome> HandleAsync(string text,
        bool assumeYes = false, bool dryRun = false, CancellationToken ct = default);
}
