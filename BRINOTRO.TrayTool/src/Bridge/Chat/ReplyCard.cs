namespace BRINOTRO.TrayTool.Bridge.Chat;

/// <summary>One suggested reply: its text, style tag and confidence (0..1).</summary>
public sealed record ReplySuggestion(string Text, string StyleTag, double Confidence);

/// <summary>The suggestions generated for one conversation, in the style asked for.</summary>
public sealed record ReplyCard(
    IReadOnlyList<ReplySuggestion> Suggestions,
    ReplyStyle Style,
    DateTime GeneratedAt,
    int BasedOnMessages);
