/*
 * Turns streamed model text into display text plus a list of emotion names, with the method chosen
 * by the emotion mode. In prompt-injection mode, [emotion:NAME] tags are removed from the text and
 * their names collected in order. In semantic mode, the text is kept as it is and the first
 * keyword rule that matches supplies one name. MapEmotion then converts those names to character
 * emotions, and BuildEmotionPromptSuffix supplies the instructions that ask the model to write the
 * tags ParseInjection strips.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BRINOTRO.TrayTool.Core;

namespace BRINOTRO.TrayTool.Connectors.Sap;

/// <summary>
/// Parses raw text chunks from SAP-streaming into cleaned text + emotion metadata.
/// </summary>
internal static class SapStreamParser
{
    /// <summary>
    /// A tag name must start with a letter and may then hold letters, digits and underscores. Tags
    /// with any other shape stay in the text.
    /// </summary>
    private static readonly Regex _emotionTagRegex = new("\\[emotion:([a-z][a-z0-9_]*)\\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Rule order is the priority order, because ParseSemantic stops at the first match.
    /// </summary>
    private static (Regex Pattern, string Name)[] BuildSemanticRules()
    {
        const RegexOptions opt = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;
        return new[]
        {
            (new Regex(@"哈哈|😄|😊|开心|太棒了|好棒|高兴|haha|hehe|great|wonderful|awesome|yay|hooray", opt), "happy"),
            (new Regex(@"哇|惊喜|太好了|超级|amazing|exciting|so cool|incredible|!{2,}", opt), "excited"),
            (new Regex(@"难过|伤心|哭|😢|😭|可惜|遗憾|sad|sorry|unfortunately|:\(|crying", opt), "sad"),
            (new Regex(@"生气|愤怒|讨厌|烦死了|angry|annoyed|frustrated|\bugh\b|grrr", opt), "angry"),
            (new Regex(@"咦|？！|哦？|真的吗|不会吧|seriously\?|really\?|oh my|wow|whoa|surprised", opt), "surprised"),
            (new Regex(@"不好意思|羞|呃|哎呀|blush|embarrassed|shy|uwu", opt), "shy"),
            (new Regex(@"\bhmm\b|嗯|不确定|不太懂|confused|unclear|let me think|\bmaybe\b|\bperhaps\b", opt), "thinking"),
            (new Regex(@"没关系|别担心|加油|关心|陪着你|don't worry|it'?s okay|take care|here for you", opt), "gentle"),
        };
    }

    private static readonly (Regex Pattern, string Name)[] _semanticRules = BuildSemanticRules();

    /// <summary>
    /// A null input is handled despite the non-nullable type and comes back as an empty string with
    /// no emotions.
    /// </summary>
    internal static (string Cleanedtext, IReadOnlyList<string> Emotions) Parse(string raw, SapEmotionMode mode)
    {
        if (string.IsNullOrEmpty(raw))
            return (raw ?? string.Empty, Array.Empty<string>());

        switch (mode)
        {
            case SapEmotionMode.PromptInjection:
                return ParseInjection(raw);
            case SapEmotionMode.SemanticInference:
                return ParseSemantic(raw);
            case SapEmotionMode.Disabled:
            // PerMessage is treated like Disabled here, so the text passes through untouched with
            // no emotions.
            case SapEmotionMode.PerMessage:
            default:
                return (raw, Array.Empty<string>());
        }
    }

    private static (string Cleanedtext, IReadOnlyList<string> Emotions) ParseInjection(string raw)
    {
        var emotions = new List<string>();
        // Each tag is removed and its name lowercased in the order it appears. For example,
        // "[emotion:Happy] Hi  there" leaves " Hi  there" and the list ["happy"].
        var cleaned = _emotionTagRegex.Replace(raw, m =>
        {
            emotions.Add(m.Groups[1].Value.ToLowerInvariant());
            return string.Empty;
        });

        // Runs of spaces are collapsed only when a tag was removed, so untagged text keeps its
        // spacing. The example above ends as "Hi there".
        if (emotions.Count > 0)
            cleaned = Regex.Replace(cleaned, @"  +", " ").Trim();

        return (cleaned, emotions.Count > 0 ? emotions : Array.Empty<string>());
    }

    /// <summary>
    /// At most one emotion is returned, even when several rules could match. For example, "wow!!"
    /// matches the "!{2,}" of the excited rule before the "wow" of the surprised rule is tried.
    /// </summary>
    private static (string Cleanedtext, IReadOnlyList<string> Emotions) ParseSemantic(string raw)
    {
        foreach (var (pattern, name) in _semanticRules)
        {
            if (pattern.IsMatch(raw))
                return (raw, new[] { name });
        }
        return (raw, Array.Empty<string>());
    }

    /// <summary>
    /// Every name listed in the default prompt suffix has an entry here. The extra aliases also
    /// catch names the model may invent. Lookup ignores case.
    /// </summary>
    private static readonly Dictionary<string, CharacterEmotion> _emotionMap = new(StringComparer.OrdinalIgnoreCase)
    {
        { "happy",        CharacterEmotion.Happy },
        { "joy",          CharacterEmotion.Happy },
        { "joyful",       CharacterEmotion.Happy },
        { "excited",      CharacterEmotion.React },
        { "shy",          CharacterEmotion.React },
        { "embarrassed",  CharacterEmotion.React },
        { "sad",          CharacterEmotion.Sad },
        { "sad_intense",  CharacterEmotion.Sad },
        { "crying",       CharacterEmotion.Sad },
        { "angry",        CharacterEmotion.Angry },
        { "anger",        CharacterEmotion.Angry },
        { "frustrated",   CharacterEmotion.Angry },
        { "surprised",    CharacterEmotion.Surprise },
        { "surprise",     CharacterEmotion.Surprise },
        { "thinking",     CharacterEmotion.Think },
        { "confused",     CharacterEmotion.Think },
        { "ponder",       CharacterEmotion.Think },
        { "hmm",          CharacterEmotion.Think },
        { "gentle",       CharacterEmotion.Neutral },
        { "calm",         CharacterEmotion.Neutral },
        { "neutral",      CharacterEmotion.Neutral },
        { "normal",       CharacterEmotion.Neutral },
        { "talking",      CharacterEmotion.Talking },
    };

    /// <summary>
    /// Unknown, null or empty names give null instead of a fallback emotion.
    /// </summary>
    internal static CharacterEmotion? MapEmotion(string? sapName)
    {
        if (string.IsNullOrEmpty(sapName)) return null;
        return _emotionMap.TryGetValue(sapName, out var result) ? result : null;
    }

    /// <summary>
    /// A custom prompt replaces the default text completely and only gets a leading newline if it
    /// lacks one. The default text starts with a blank line to set it apart from the prompt it is
    /// appended to.
    /// </summary>
    internal static string BuildEmotionPromptSuffix(string? customPrompt)
    {
        if (!string.IsNullOrWhiteSpace(customPrompt))
            return customPrompt.StartsWith('\n') ? customPrompt : "\n" + customPrompt;

        return "\n\n--- BRINOTRO Emotion Tags (Required) ---\n" +
            "During your response, naturally express the character's current emotion using exactly ONE emotion tag per sentence, formatted as [emotion:NAME].\n" +
            "Available emotions: happy, sad, angry, surprised, shy, thinking, excited, gentle, neutral\n" +
            "Rules:\n" +
            "  - Place the tag at the START of the sentence it applies to, e.g. \"[emotion:happy] That sounds wonderful!\"\n" +
            "  - Use only one tag per sentence. Do NOT stack tags.\n" +
            "  - Do NOT explain or mention the tags in your response.\n" +
            "  - If the topic is neutral, use [emotion:neutral] or omit the tag.";
    }
}
