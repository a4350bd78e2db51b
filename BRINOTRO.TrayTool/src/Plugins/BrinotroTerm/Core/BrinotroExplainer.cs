/*
 * Streams a language-model explanation of terminal text to a callback supplied by the caller.
 * ExplainAsync picks a system prompt for the chosen Scene and shortens long input. It then passes
 * each non-empty streamed chunk to onDelta. The shared client is created lazily under a lock on
 * first use and reused by all later calls.
 */
namespace BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core;

using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Utils;
using Microsoft.Extensions.AI;

/// <summary>
/// 终端用的「菲娅解读」服务。
/// 调用 <see cref="ExplainAsync"/> 前请先判断 <see cref="IsAvailable"/>。
/// </summary>
public static class BrinotroExplainer
{
    /// <summary>不可用时反馈的提示。</summary>
    public const string LiteNote = "菲娅解读需要完整版（FULL）构建。LITE 版仍可使用全部终端功能。";

    private static readonly object _gate = new();
    private static BrinotroTextGenerationService? _client;

    /// <summary>当前构建是否包含菲娅解读能力。</summary>
    public static bool IsAvailable => true;

    /// <summary>懒创建客户端。</summary>
    private static BrinotroTextGenerationService? Client
    {
        get
        {
            // The lock makes sure concurrent first calls build only one service instance; after
            // that the cached instance is returned.
            lock (_gate)
            {
                _client ??= new BrinotroTextGenerationService(ConfigurationManager.Instance.Current);
                return _client;
            }
        }
    }

    /// <summary>解读场景。</summary>
    public enum Scene
    {
        /// <summary>解释一段命令输出。</summary>
        Output,

        /// <summary>解释一次体检结果。</summary>
        Health,

        /// <summary>解释一条将要发送的命令（含风险提示）。</summary>
        Command,
    }

    /// <summary>流式解读；逐块回调 <paramref name="onDelta"/>，不抛异常。</summary>
    public static async Task ExplainAsync(
        string context,
        Scene scene,
        Action<string> onDelta,
        CancellationToken cancellationToken = default)
    {
        // Blank input never reaches the model, but the caller still receives one message through
        // onDelta.
        if (string.IsNullOrWhiteSpace(context))
        {
            onDelta("这里还没有可供解读的内容。");
            return;
        }

        // The user text goes through Trim. Input up to 6000 characters is sent whole. A
        // 10000-character output keeps its first 3000 and last 3000 characters, joined by an
        // elision marker, so the middle 4000 are dropped.
        var messages = new List<ChatMessage>
        {
            new(ChatRole.System, SystemPrompt(scene)),
            new(ChatRole.User, Trim(context)),
        };

        var options = new ChatOptions
        {
            Temperature = 0.3f,
            MaxOutputTokens = 600,
        };

        // Cancellation ends silently with no further callback. Any other failure is logged and
        // then reported as a final onDelta chunk that carries the exception message.
        try
        {
            await foreach (var update in Client!.GetStreamingResponseAsync(messages, options, cancellationToken).ConfigureAwait(false))
            {
                if (!string.IsNullOrEmpty(update.Text))
                    onDelta(update.Text);
            }
        }
        catch (OperationCanceledException)
        {
            // 用户离开场景时静默结束。
        }
        catch (Exception ex)
        {
            Logger.Warning($"[BrinotroTerm] 解读失败：{ex.Message}", nameof(ExplainAsync));
            onDelta($"\n（解读中断：{ex.Message}）");
        }
    }

    /// <summary>
    /// Health and Command each have their own prompt; Output and any other value fall through to
    /// the default terminal-output prompt.
    /// </summary>
    private static string SystemPrompt(Scene scene) => scene switch
    {
        Scene.Health =>
            "你是 BRINOTRO 桌面手办的运维搭档「菲娅」。用户刚完成一次节点体检，下面给出结构化结果。\n" +
            "请用温和、简洁的中文回答：\n" +
            "1) 先用一句话判断整体状态（平稳/需要留意/建议处理）。\n" +
            "2) 只挑出真正值得行动的问题，每条给出具体做法（命令或设置入口）。\n" +
            "3) 不要重复罗列所有数字；不要编造未提供的信息。总长不超过 220 字。",
        Scene.Command =>
            "你是 BRINOTRO 桌面手办的运维搭档「菲娅」。用户选中了一条命令模板，想先弄明白它做什么。\n" +
            "请用中文说明：作用、影响范围、是否可逆、执行前需要注意什么。总长不超过 160 字。",
        _ =>
            "你是 BRINOTRO 桌面手办的运维搭档「菲娅」。下面是用户终端里的一次输出。\n" +
            "请用中文解释：这段输出说明了什么、有没有异常、建议下一步做什么。\n" +
            "若输出里包含报错，请指出最可能的根因和最小验证步骤。总长不超过 220 字。",
    };

    /// <summary>过长的输出截头尾，保留首尾信息。</summary>
    private static string Trim(string text)
        => text.Length <= 6000
            ? text
            : text[..3000] + "\n…（中略）…\n" + text[^3000..];
}
