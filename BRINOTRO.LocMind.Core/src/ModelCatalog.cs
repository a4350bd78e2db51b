/*
 * Holds a fixed, hand-filled list of model entries and derives display text and an estimated file
 * size from each entry's fields. ApproxSizeBytes feeds SizeText, and the recommendation scoring
 * also reads it for its size tier and its final tie-break, so the estimate affects ranking as well
 * as display. Find looks an entry up by id. ForGoal filters or sorts the whole list by goal and
 * then cuts it to a maximum length. Entries use init-only properties, so their values are fixed
 * once the static list is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRINOTRO.LocMind.Core;

/// <summary>精选模型目录条目。以下数据为编写时的工程估算。</summary>
public sealed class CatalogEntry
{
    /// <summary>
    /// Must be unique across the catalog. Apart from Find, the recommendation step marks an entry
    /// installed when this id appears anywhere inside an installed file name, ignoring case.
    /// </summary>
    public string Id { get; init; } = "";
    /// <summary>
    /// Spaces are stripped before this is matched against installed file names, so "Qwen2.5 1.5B
    /// Instruct" is searched for as "Qwen2.51.5BInstruct".
    /// </summary>
    public string DisplayName { get; init; } = "";
    /// <summary>Hugging Face GGUF 仓库（示例，下载前需在应用内确认）。</summary>
    public string Repo { get; init; } = "";
    /// <summary>
    /// Drives the size estimate and several goal rules. Light keeps entries at or below 3.5,
    /// Quality sorts by it, and scoring adds ParamsB/16 to the quality term. The size estimate
    /// multiplies it by 1e9, by the preferred quant's bits per weight divided by 8, and by a 1.02
    /// margin.
    /// </summary>
    public double ParamsB { get; init; }
    /// <summary>推荐默认量化。</summary>
    public string PreferredQuant { get; init; } = "Q4_K_M";
    /// <summary>
    /// The default of 4096 applies when an entry omits this value. Recommendation caps the
    /// requested context at this value, and ContextText shows anything from 32768 upward as 32K.
    /// </summary>
    public int ContextLength { get; init; } = 4096;
    /// <summary>4K 上下文大致 KV 缓存（GB）。</summary>
    public double KvCache4kGb { get; init; }
    /// <summary>
    /// Compared as an exact string. Anything other than "Apache-2.0" or "MIT" scales the
    /// recommendation size score by 0.9 and adds a reason asking for confirmation before download.
    /// A different spelling or letter case of those two also counts as other.
    /// </summary>
    public string License { get; init; } = "Apache-2.0";
    public string LicenseNotice { get; init; } = "";
    public bool IsGated { get; init; }
    /// <summary>
    /// A comma-separated list that is read with a substring test. If it contains "zh", the language
    /// score is 1.0 and the goal reason says Chinese is stable; otherwise the score is 0.45. An
    /// "en"-only entry such as SmolLM2 therefore gets 0.45.
    /// </summary>
    public string Languages { get; init; } = "zh";
    /// <summary>
    /// Defaults to empty. An entry with no roles is left out of the Companion and Reasoning goals
    /// in ForGoal. In ranking it scores 0.3 for Companion, 0.35 for Reasoning and 0.6 for the
    /// default goal, and its RoleText comes out empty.
    /// </summary>
    public ModelRole[] Roles { get; init; } = Array.Empty<ModelRole>();
    public string Description { get; init; } = "";
    public string WhyForDoll { get; init; } = "";
    public string[] Tags { get; init; } = Array.Empty<string>();

    /// <summary>约 Q4_K_M 文件大小（用于自动推荐与说明）。</summary>
    public double ApproxSizeBytes =>
        ParamsB * ModelMetrics.DetectQuant(PreferredQuant).BitsPerWeight / 8.0 * 1.02 * 1e9;

    /// <summary>
    /// The cast to long drops the fractional part of the estimate before formatting. This text also
    /// appears in the Light goal's recommendation reason.
    /// </summary>
    public string SizeText => ModelMetrics.FormatBytes((long)ApproxSizeBytes);
    /// <summary>
    /// Any context of 32K or more, including 131072, shows as "32K". Smaller values use integer
    /// division, so 8192 becomes "8K" and 2048 becomes "2K".
    /// </summary>
    public string ContextText => ContextLength switch { >= 32768 => "32K", >= 16384 => "16K", _ => $"{ContextLength / 1024}K" };
    /// <summary>
    /// Distinct is applied after mapping to labels, so several roles that fall back to the same
    /// label appear once.
    /// </summary>
    public string RoleText => string.Join(" · ", Roles.Select(RoleLabel).Distinct());
    /// <summary>
    /// A substring test on the comma-separated language list, so "zh" anywhere in the text counts.
    /// </summary>
    public bool SupportsChinese => Languages.Contains("zh", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Cuts long license names to 22 characters and adds an ellipsis so the text fits a narrow
    /// column.
    /// </summary>
    public string LicenseShort => License.Length <= 22 ? License : License[..22] + "…";

    /// <summary>
    /// Any role without its own case here shows the generic label.
    /// </summary>
    public static string RoleLabel(ModelRole role) => role switch
    {
        ModelRole.Companion => "玩偶",
        ModelRole.Assistant => "助理",
        ModelRole.Reasoning => "推理",
        ModelRole.Coding => "代码",
        ModelRole.Light => "轻量",
        _ => "通用",
    };
}

/// <summary>
/// A fixed catalog that is ranked as a whole, so adding an entry changes every recommendation. Ids
/// must be unique because lookup returns the first case-insensitive match.
/// </summary>
public static class ModelCatalog
{
    /// <summary>
    /// Order matters here. For every goal except Quality, the order decides which entries survive
    /// ForGoal's limit. Quality's sort is stable, so entries with equal ParamsB keep this order.
    /// </summary>
    public static IReadOnlyList<CatalogEntry> All { get; } = new List<CatalogEntry>
    {
        new()
        {
            // With ParamsB 0.49 this is the smallest entry, so the Light goal scores it 1.0 in
            // ranking. Its quality score is 0.35 + 0.031 + 0.08 ≈ 0.46, because its repo name
            // contains Qwen.
            Id = "qwen25-05b", DisplayName = "Qwen2.5 0.5B Instruct",
            Repo = "bartowski/Qwen2.5-0.5B-Instruct-GGUF", ParamsB = 0.49,
            KvCache4kGb = 0.10, ContextLength = 32768, License = "Apache-2.0", Languages = "zh,en",
            Roles = new[] { ModelRole.Light, ModelRole.Companion },
            Description = "极小体量，低配设备也能跑的日常对话模型。",
            WhyForDoll = "启动快、占用低，适合老笔记本与纯 CPU 环境。",
            Tags = new[] { "轻量", "中文", "低配" },
        },
        new()
        {
            Id = "qwen25-15b", DisplayName = "Qwen2.5 1.5B Instruct",
            Repo = "bartowski/Qwen2.5-1.5B-Instruct-GGUF", ParamsB = 1.54,
            KvCache4kGb = 0.18, ContextLength = 32768, License = "Apache-2.0", Languages = "zh,en",
            Roles = new[] { ModelRole.Companion, ModelRole.Light },
            Description = "中文自然、速度轻快，玩偶日常对话的首选小模型。",
            WhyForDoll = "在 8GB 内存设备上也能流畅回应，语气自然。",
            Tags = new[] { "玩偶", "中文", "推荐" },
        },
        new()
        {
            Id = "qwen25-3b", DisplayName = "Qwen2.5 3B Instruct",
            Repo = "bartowski/Qwen2.5-3B-Instruct-GGUF", ParamsB = 3.09,
            KvCache4kGb = 0.30, ContextLength = 32768, License = "Apache-2.0", Languages = "zh,en",
            Roles = new[] { ModelRole.Companion, ModelRole.Assistant },
            Description = "小模型中的均衡选手，中文表达与指令跟随更稳。",
            WhyForDoll = "比 1.5B 更会接话，仍能在主流轻薄本上实时运行。",
            Tags = new[] { "玩偶", "均衡", "中文" },
        },
        new()
        {
            Id = "qwen25-7b", DisplayName = "Qwen2.5 7B Instruct",
            Repo = "bartowski/Qwen2.5-7B-Instruct-GGUF", ParamsB = 7.62,
            KvCache4kGb = 0.55, ContextLength = 32768, License = "Apache-2.0", Languages = "zh,en",
            Roles = new[] { ModelRole.Companion, ModelRole.Assistant, ModelRole.Reasoning },
            Description = "质量明显提升，适合 8GB+ 显存的设备。",
            WhyForDoll = "更长的连贯对话与更细的情绪表达，需要一定显存。",
            Tags = new[] { "质量", "中文", "显存" },
        },
        new()
        {
            Id = "qwen25-coder-7b", DisplayName = "Qwen2.5 Coder 7B",
            Repo = "bartowski/Qwen2.5-Coder-7B-Instruct-GGUF", ParamsB = 7.62,
            KvCache4kGb = 0.55, ContextLength = 32768, License = "Apache-2.0", Languages = "zh,en",
            Roles = new[] { ModelRole.Coding, ModelRole.Assistant },
            Description = "面向代码理解与生成的 7B 模型。",
            WhyForDoll = "不适合闲聊，适合工具/脚本类任务。",
            Tags = new[] { "代码", "工具" },
        },
        new()
        {
            Id = "llama32-1b", DisplayName = "Llama 3.2 1B Instruct",
            Repo = "bartowski/Llama-3.2-1B-Instruct-GGUF", ParamsB = 1.24,
            KvCache4kGb = 0.18, ContextLength = 131072, License = "Llama 3.2 Community License", Languages = "en,zh",
            Roles = new[] { ModelRole.Light, ModelRole.Companion },
            Description = "轻量通用模型，英文表现稳定，中文可用。",
            WhyForDoll = "适合英文玩偶或双语环境，许可证需留意。",
            Tags = new[] { "轻量", "英文", "长上下文" },
        },
        new()
        {
            Id = "llama32-3b", DisplayName = "Llama 3.2 3B Instruct",
            Repo = "bartowski/Llama-3.2-3B-Instruct-GGUF", ParamsB = 3.21,
            KvCache4kGb = 0.42, ContextLength = 131072, License = "Llama 3.2 Community License", Languages = "en,zh",
            Roles = new[] { ModelRole.Companion, ModelRole.Assistant },
            Description = "3B 通用模型，长上下文与英文对话表现好。",
            WhyForDoll = "英文语境自然；中文建议优先 Qwen 系列。",
            Tags = new[] { "均衡", "英文", "长上下文" },
        },
        new()
        {
            Id = "gemma2-2b", DisplayName = "Gemma 2 2B IT",
            Repo = "bartowski/gemma-2-2b-it-GGUF", ParamsB = 2.61,
            KvCache4kGb = 0.30, ContextLength = 8192, License = "Gemma Terms of Use", Languages = "en,zh",
            Roles = new[] { ModelRole.Companion, ModelRole.Assistant },
            Description = "Google 小模型，语气温和，适合陪伴型对话。",
            WhyForDoll = "回复柔和；需接受 Gemma 使用条款。",
            Tags = new[] { "玩偶", "温和", "条款" },
        },
        new()
        {
            Id = "phi4-mini", DisplayName = "Phi-4 Mini Instruct",
            Repo = "bartowski/Phi-4-mini-instruct-GGUF", ParamsB = 3.8,
            KvCache4kGb = 0.32, ContextLength = 131072, License = "MIT", Languages = "en,zh",
            Roles = new[] { ModelRole.Reasoning, ModelRole.Assistant },
            Description = "小体量推理强手，适合问题解答与结构化任务。",
            WhyForDoll = "推理稳，但玩偶闲聊的灵气不如 Qwen。",
            Tags = new[] { "推理", "助理", "MIT" },
        },
        new()
        {
            Id = "smollm2-17b", DisplayName = "SmolLM2 1.7B Instruct",
            Repo = "bartowski/SmolLM2-1.7B-Instruct-GGUF", ParamsB = 1.71,
            KvCache4kGb = 0.20, ContextLength = 8192, License = "Apache-2.0", Languages = "en",
            Roles = new[] { ModelRole.Light, ModelRole.Assistant },
            Description = "极致轻量的英文小模型，适合低配设备。",
            WhyForDoll = "英文可用；中文能力有限。",
            Tags = new[] { "轻量", "英文", "低配" },
        },
        new()
        {
            Id = "tinyllama-11b", DisplayName = "TinyLlama 1.1B Chat",
            Repo = "TheBloke/TinyLlama-1.1B-Chat-v1.0-GGUF", ParamsB = 1.1,
            KvCache4kGb = 0.16, ContextLength = 2048, License = "Apache-2.0", Languages = "en",
            Roles = new[] { ModelRole.Light },
            Description = "经典兼容型小模型，用于验证运行时与低配兜底。",
            WhyForDoll = "仅建议作为测试/兜底，不适合长期陪伴。",
            Tags = new[] { "兼容", "测试", "英文" },
        },
        new()
        {
            Id = "r1-distill-15b", DisplayName = "DeepSeek-R1 Distill Qwen 1.5B",
            Repo = "bartowski/DeepSeek-R1-Distill-Qwen-1.5B-GGUF", ParamsB = 1.78,
            KvCache4kGb = 0.20, ContextLength = 32768, License = "MIT", Languages = "zh,en",
            Roles = new[] { ModelRole.Reasoning, ModelRole.Light },
            Description = "小体量推理模型，回答前会进行思考。",
            WhyForDoll = "适合问答与推理；思考过程会增加等待时间。",
            Tags = new[] { "推理", "中文", "轻量" },
        },
        new()
        {
            Id = "r1-distill-7b", DisplayName = "DeepSeek-R1 Distill Qwen 7B",
            Repo = "bartowski/DeepSeek-R1-Distill-Qwen-7B-GGUF", ParamsB = 7.62,
            KvCache4kGb = 0.55, ContextLength = 32768, License = "MIT", Languages = "zh,en",
            Roles = new[] { ModelRole.Reasoning },
            Description = "7B 推理模型，适合复杂问题拆解。",
            WhyForDoll = "推理强但偏慢，不建议作为玩偶主模型。",
            Tags = new[] { "推理", "中文", "显存" },
        },
        new()
        {
            Id = "mistral-7b", DisplayName = "Mistral 7B Instruct v0.3",
            Repo = "bartowski/Mistral-7B-Instruct-v0.3-GGUF", ParamsB = 7.25,
            KvCache4kGb = 0.50, ContextLength = 32768, License = "Apache-2.0", Languages = "en",
            Roles = new[] { ModelRole.Assistant, ModelRole.Companion },
            Description = "经典 7B 英文助手，生态成熟。",
            WhyForDoll = "英文对话自然；中文建议选 Qwen。",
            Tags = new[] { "英文", "均衡", "经典" },
        },
    };

    /// <summary>
    /// Returns null when no entry matches. The comparison ignores case, so ids that differ only in
    /// case would shadow each other.
    /// </summary>
    public static CatalogEntry? Find(string id)
        => All.FirstOrDefault(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only Quality reorders entries. The other goals keep catalog order, so the position of an
    /// entry in All decides which ones survive the max cut.
    /// </summary>
    public static IReadOnlyList<CatalogEntry> ForGoal(RecommendationGoal goal, int max = 8)
    {
        // With the entries above and the default max of 8, Light matches nine entries and drops
        // the last one, r1-distill-15b. Companion matches exactly eight, and Reasoning yields
        // four. Quality puts the three 7.62 entries first in catalog order, followed by Mistral at
        // 7.25. Any other goal value returns the first eight catalog entries.
        IEnumerable<CatalogEntry> src = goal switch
        {
            RecommendationGoal.Companion => All.Where(e => e.Roles.Contains(ModelRole.Companion)),
            RecommendationGoal.Quality => All.OrderByDescending(e => e.ParamsB),
            RecommendationGoal.Light => All.Where(e => e.ParamsB <= 3.5),
            RecommendationGoal.Reasoning => All.Where(e => e.Roles.Contains(ModelRole.Reasoning)),
            _ => All,
        };
        // A max of zero or less gives an empty list.
        return src.Take(max).ToList();
    }
}
