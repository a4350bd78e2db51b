using System.ComponentModel;
using BRINOTRO.TrayTool.Bridge.Kernel;

namespace BRINOTRO.TrayTool.Bridge.Chat;

/// <summary>Chat companion skill ("ChatCompanion"): reply suggestions for the chat window in front.</summary>
public sealed class ChatSkillPlugin
{
    private readonly ReplyAssistService _replies;
    private readonly ChatWindowDetector _detector;

    public ChatSkillPlugin(ReplyAssistService replies, ChatWindowDetector detector)
    {
        _replies = replies;
        _detector = detector;
    }

    [BrinotroFunction("GetReplyAssist")]
    [Description("读取当前聊天窗口的对话，生成几条回复建议（不会自动发送）。")]
    public async Task<string> GetReplyAssistAsync(
        [Description("回复风格：Warm/Professional/Gentle/Humorous/Concise")] string style = "Warm",
        CancellationToken ct = default)
    {
        if (_detector.CurrentSession is not { IsValid: true })
            return string.Empty;
        var replyStyle = Enum.TryParse<ReplyStyle>(style, true, out var s) ? s : ReplyStyle.Warm;
        var card = await _replies.GenerateSuggestionsAsync(null, replyStyle, ct);
        return string.Join("\n", card.Suggestions.Select((x, i) => $"{i + 1}. {x.Text}"));
    }
}
