namespace BRINOTRO.TrayTool.SpryClaw.Adapters;

/// <summary>
/// SpryClawX 能力适配器接口。
/// 每个适配器负责处理特定类别的用户意图（或全部意图）。
/// 适配器按优先级依次接受请求，任一返回非 NotHandled 结果则中止后续匹配。
/// </summary>
public interface ISpryCapabilityAdapter
{
    /// 适配器唯一名称，用于日志和调试输出。
    string Name { get; }

    /// 处理优先级，值越低越先被调用。
    int Priority { get; }

    /// 判断该适配器是否能处理给定的意图分类。
    bool CanHandle(SpryClaw.Intent.IntentResult intent);

    /// 执行能力处理。
    /// <param name="request">能力请求（含会话、意图、取消令牌）。</param>
    /// <param name="onChunk">流式输出回调。无此参数时以同步方式返回结果。</param>
    /// <param name="ct">取消令牌（abort 时触发）。</param>
    /// <returns>处理结果，为 CapabilityResult.Unhandled() 时由下一个适配器继续处理。</returns>
    System.Threading.Tasks.Task<CapabilityResult> ExecuteAsync(
        CapabilityRequest request,
        StreamChunkCallback? onChunk,
        System.Threading.CancellationToken ct);
}
