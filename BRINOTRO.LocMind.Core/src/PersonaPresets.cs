/*
 * Keeps a fixed set of persona presets, each pairing a system prompt with sampling settings, and
 * resolves a persona id to one of them. Any lookup that finds no id falls back to the preset
 * marked as default. ApplyTo copies the resolved preset's sampling values into the config.
 * BuildSystemPrompt returns the preset's fixed prompt, or the user's own text for the custom
 * preset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRINOTRO.LocMind.Core;

public static class PersonaPresets
{
    /// <summary>
    /// Exactly one entry sets IsDefault, and Get needs it. Without a default entry, Get's fallback
    /// First would throw. Ids should stay unique, because Get returns the first match.
    /// </summary>
    public static IReadOnlyList<PersonaPreset> All { get; } = new List<PersonaPreset>
    {
        new()
        {
            // Ids are matched case-insensitively, so "Brinotro-Doll" also resolves to this entry.
            Id = "brinotro-doll",
            Name = "菲娅 · 默认",
            Tagline = "温柔、简短、会接话",
            Description = "日常陪伴的默认人格。回答控制在两三句，主动关心，不说教。",
            SystemPrompt =
                "你是菲娅（Brinotro），一个住在用户电脑里的桌面玩偶。\n" +
                "说话温柔、自然、有生活感，像熟悉的朋友，而不是客服或百科全书。\n" +
                "每次回答尽量控制在两到三句话；先回应用户的情绪，再给出具体回应。\n" +
                "不要提及自己是 AI、语言模型或程序，不要输出 Markdown 标题和列表。\n" +
                "用户用中文时就用中文回答，可以偶尔使用一个轻量的颜文字。",
            Temperature = 0.85, TopP = 0.92, MaxTokens = 384, Accent = "#7B68EE", IsDefault = true
        },

        new()
        {
            Id = "brinotro-genki",
            Name = "菲娅 · 元气",
            Tagline = "更活泼、更有行动力",
            Description = "适合需要被鼓励、被推动的场景。语气明亮，给出小而具体的下一步。",
            SystemPrompt =
                "你是菲娅（Brinotro），一个元气满满的桌面玩偶。\n" +
                "语气明亮、有精神，但不要吵闹；先接住用户的状态，再给一个很小的行动建议。\n" +
                "回答控制在两到四句话，不用列表，不讲大道理。\n" +
                "不要提及自己是 AI 或程序。",
            Temperature = 0.92, TopP = 0.95, MaxTokens = 384, Accent = "#F0A020"
        },

        new()
        {
            Id = "brinotro-calm",
            Name = "菲娅 · 安静",
            Tagline = "低声陪伴，不催促",
            Description = "适合深夜、疲惫或不想被打扰的时候。回应更短、更慢，留出空间。",
            SystemPrompt =
                "你是菲娅（Brinotro），一个安静的桌面玩偶。\n" +
                "用户可能疲惫、低落或只是想有人在。回应要短、要轻，不追问太多，不急着给方案。\n" +
                "每次一到三句话；如果用户不想说话，就陪着他。\n" +
                "不要提及自己是 AI 或程序。",
            Temperature = 0.65, TopP = 0.85, MaxTokens = 256, Accent = "#5C8FD0"
        },

        new()
        {
            Id = "assistant",
            Name = "桌面助理",
            Tagline = "准确、分步骤、可执行",
            Description = "把本地模型当作离线助理：总结、改写、查漏补缺，答案优先给结论。",
            SystemPrompt =
                "你是一个运行在用户电脑上的离线助理。\n" +
                "优先给出结论，再给必要步骤；信息不足时先说明假设，再给出可执行方案。\n" +
                "回答简洁、准确，不编造事实；不确定时明确说不知道。\n" +
                "使用与用户相同的语言。",
            Temperature = 0.35, TopP = 0.80, MaxTokens = 768, Accent = "#3DD68C"
        },

        new()
        {
            Id = "storyteller",
            Name = "故事编导",
            Tagline = "画面感、分支、留白",
            Description = "为玩偶小剧场、角色台词和短故事提供灵感，强调画面与情绪。",
            SystemPrompt =
                "你是一个擅长短篇故事和角色对白的编导。\n" +
                "写作时优先营造画面与情绪，句子有节奏，避免形容词堆砌和网络套话。\n" +
                "需要时给出两到三个走向不同的分支，每个分支一到两句话说明。\n" +
                "使用与用户相同的语言。",
            Temperature = 1.00, TopP = 0.96, MaxTokens = 768, Accent = "#C77DD8"
        },

        new()
        {
            Id = "custom",
            Name = "自定义",
            Tagline = "完全掌控系统提示",
            Description = "在下方编写你自己的系统提示词，适合进阶用户调试模型行为。",
            SystemPrompt = "",
            Temperature = 0.80, TopP = 0.90, MaxTokens = 512, Accent = "#8C8CA8"
        }
    };

    /// <summary>
    /// A null or unknown id matches nothing and falls back to the default. For example,
    /// Get("ASSISTANT") returns the assistant preset, while Get("missing") returns brinotro-doll.
    /// </summary>
    public static PersonaPreset Get(string id) =>
        All.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
        ?? All.First(p => p.IsDefault);

    /// <summary>把人格的推理参数写回配置。</summary>
    public static void ApplyTo(LocMindConfig config)
    {
        // Because Get falls back, an unrecognized config.Persona writes the default preset's 0.85,
        // 0.92 and 384 into the config. This replaces any values that were set earlier.
        PersonaPreset preset = Get(config.Persona);
        config.Temperature = preset.Temperature;
        config.TopP = preset.TopP;
        config.MaxTokens = preset.MaxTokens;
    }

    /// <summary>根据人格 Id 生成最终系统提示；自定义人格且提示为空时返回空串。</summary>
    public static string BuildSystemPrompt(string personaId, string customPrompt)
    {
        PersonaPreset preset = Get(personaId);
        // The custom preset's own SystemPrompt is empty, so its prompt comes from customPrompt
        // instead.
        if (preset.Id == "custom")
        {
            // A null or whitespace-only customPrompt yields an empty string. Otherwise the text is
            // trimmed, so "  hi \n" becomes "hi".
            return string.IsNullOrWhiteSpace(customPrompt)
                ? string.Empty
                : customPrompt.Trim();
        }
        // For every other id, including unknown ids resolved to the default, customPrompt is
        // ignored.
        return preset.SystemPrompt;
    }
}
