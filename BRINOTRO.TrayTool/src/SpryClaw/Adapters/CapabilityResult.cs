using BRINOTRO.TrayTool.SpryClaw.Channel;
using BRINOTRO.TrayTool.SpryClaw.Intent;
using BRINOTRO.TrayTool.SpryClaw.Session;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.SpryClaw.Adapters;

/// 流式响应块回调：每生成一段文本调用一次
public delegate Task StreamChunkCallback(string sessionKey, string chunk, bool isFinal);

/// 能力请求：携带处理一条用户输入所需的全部上下文信息
public sealed class CapabilityRequest
{
    /// 当前会话
    public required SpryClaw.Session.SprySession Session { get; init; }

    /// 意图分类结果
    public SpryClaw.Intent.IntentResult Intent { get; init; } = SpryClaw.Intent.IntentResult.Unknown;

    /// 取消令牌（abort 时触发）
    public CancellationToken CancellationToken { get; init; }

    /// 用户输入的纯文本
    public string UserText { get; init; } = string.Empty;

    /// 用户输入的原始文本（含斜杠命令前缀等）
    public string RawText { get; init; } = string.Empty;
}
