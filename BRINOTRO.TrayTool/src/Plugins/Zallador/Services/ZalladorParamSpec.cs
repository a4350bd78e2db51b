/*
 * Defines fixed sets of allowed preference values and default values, count limits, and tables
 * that translate preferences into generator-side values: style, target age, language with an
 * optional downgrade note, length hint, prompt phrases and voice traits. Every lookup dictionary
 * compares keys case-insensitively. Helpers turn values into display labels and scenario emoji,
 * check that a value belongs to a given set (null or whitespace always fails), and resolve a
 * length hint. ResolveLengthHint chains two tables: "mixed" is first looked up by scenario, and
 * anything unresolved falls back to the plain duration table and then to "medium".
 */
namespace BRINOTRO.TrayTool.Plugins.Zallador.Services;

/// <summary>
/// Zallador 与星系End（ouranos）之间参数数据的**唯一机器可读定义**（ParamUnify P0）。
///
/// 真相源是评审设计文档：end/docs/ParamUnify-Design-20260514.md v1，由
/// end/src/zallador-bridge/ParamSchema.cs 机械生成。**本文件与那份文档及对端常量须逐字一致**
///（对应关系见 docs/ECOSYSTEM-SCENARIO-DESIGN-20260513.md §13 / 与文档 §1 对照）。
///
/// ⚠ 任何常量变更必须经 ParamUnify 评审修改真相源，禁止各端自行增删；本类内容决定
/// FullRequest 里各字段的合法域与推导矩阵。
/// 规约见 docs/ECOSYSTEM-SCENARIO-DESIGN-20260513.md §13：本仓库**不得**把字符串字面量
/// 当作跨项目契约值。
/// </summary>
internal static class ZalladorParamSpec
{
    /// <summary>域 + 映射**表**的版本号。域/映射的任何变更都要升此号（§6.0）。</summary>
    public const string SpecVersion = "v1";

    /// <summary>显式命令行这一层的来源标签（ZalladorPrefResolver 写入 Origins 的值）。</summary>
    public const string SourceCli = "命令行";

    // ---------- 域（合法值集）----------

    /// <summary>①用途场景。UI 文字中文，内部值英文。</summary>
    public static readonly string[] UsageScenario =
        { "sleep", "family", "commute", "research", "browse" };

    /// <summary>②内容类型（可多选，上限 <see cref="ContentTypesMax"/>）。</summary>
    public static readonly string[] ContentTypeId =
        { "myth", "history", "litfilm", "nature", "urban", "sound" };

    /// <summary>语言偏好（语言策略编辑指南 §1）。</summary>
    public static readonly string[] PrefLanguage = { "zh-CN", "zh-HK", "en", "ja", "multi" };

    /// <summary>叙述语气（电子书字体与分段设计指南 §5）。</summary>
    public static readonly string[] NarrativeStyle =
        { "whisper", "academic", "traveler", "epic", "children" };

    /// <summary>视觉主题（UIUX 研究评估 §2.3）。</summary>
    public static readonly string[] VisualTheme =
        { "arctic", "parchment", "minimal", "cyber", "watercolor" };

    /// <summary>注意力/社交模式。</summary>
    public static readonly string[] SocialMode = { "solo", "friends", "community", "creator" };

    /// <summary>内容时长偏好（与 ZalladorEditorOptions.ContentDurationOptions 同步）。
    /// UI 默认 mixed（两面已对齐）。</summary>
    public static readonly string[] ContentDuration = { "short", "medium", "long", "mixed" };

    /// <summary>地区偏好码（与 ZalladorEditorOptions.RegionOrder 同步的是 .Code 列）。</summary>
    public static readonly string[] PrefRegion =
        { "ea", "sea", "sa", "me", "eu", "af", "na", "sa2", "oc", "po" };

    /// <summary>UI 微调键。</summary>
    public static readonly string[] UiTweakKeys =
        { "pageTheme", "fontSize", "reduceAnim", "compactMode" };

    // ---------- 生成器方言（对端生成 JSON 的 style/targetAge/language/lengthHint 域）

    public static readonly string[] GenStyle =
        { "standard", "adventure", "poetic", "folklore", "educational", "lullaby" };

    /// <summary>
    /// Target set for ScenarioToTargetAge. Only "family" maps to something narrower than "all".
    /// </summary>
    public static readonly string[] GenTargetAge = { "3-5", "6-8", "9-12", "all" };

    /// <summary>
    /// Target set for the GenLang half of LanguageToGen. "zh-HK" and "ja" have no direct entry here
    /// and are mapped to the nearest value.
    /// </summary>
    public static readonly string[] GenLanguage = { "zh", "en", "zh-en" };

    /// <summary>
    /// Has no "mixed", which is why ResolveLengthHint exists. Examples: ("mixed", "sleep") gives
    /// "short"; ("mixed", an unknown scenario) misses both tables and gives "medium"; ("long",
    /// anything) gives "long".
    /// </summary>
    public static readonly string[] GenLengthHint = { "short", "medium", "long" };

    // ---------- 映射表（字符串 → 对端方言），全部为引用式查表

    /// <summary>叙述语气 → 生成风格。</summary>
    public static readonly IReadOnlyDictionary<string, string> NarrativeStyleToGenStyle =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["whisper"] = "lullaby", ["academic"] = "educational", ["traveler"] = "standard",
            ["epic"] = "adventure", ["children"] = "folklore",
        };

    /// <summary>用途场景 → 目标受众（场景权威，不随 style 变）。</summary>
    public static readonly IReadOnlyDictionary<string, string> ScenarioToTargetAge =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["sleep"] = "all", ["family"] = "6-8", ["commute"] = "all",
            ["research"] = "all", ["browse"] = "all",
        };

    /// <summary>内容时长 → 篇幅档。mixed 由 <see cref="ResolveLengthHint"/> 随场景定夺。</summary>
    public static readonly IReadOnlyDictionary<string, string> DurationToLengthHint =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["short"] = "short", ["medium"] = "medium", ["long"] = "long",
        };

    /// <summary>mixed 的场景退化值。
    /// 与 ZalladorEditorOptions.DurationSceneFallback 同表且同键集 {sleep, family, commute,
    /// research, browse}。
    /// 生成侧只认三档 short/medium/long。</summary>
    public static readonly IReadOnlyDictionary<string, string> MixedDurationByScenario =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["sleep"] = "short", ["family"] = "short", ["commute"] = "medium",
            ["research"] = "long", ["browse"] = "medium",
        };

    /// <summary>语言偏好 → 生成语言 + 提示词须提示的特例。
    /// zh-HK：生成侧 language 只有 zh/en/zh-en，粤语经提示词表达。
    /// ja：生成链尚无日语，落 en 并在 notes 标出。</summary>
    public static readonly IReadOnlyDictionary<string, (string GenLang, string? Downgrade)>
        LanguageToGen = new Dictionary<string, (string, string?)>(StringComparer.OrdinalIgnoreCase)
        {
            // A null Downgrade marks a direct mapping. A non-null value is a note describing how
            // the language was substituted, as for "ja", which is generated in "en".
            ["zh-CN"] = ("zh", null),
            ["zh-HK"] = ("zh", "粤语→普通话（提示词内保留方言提示）"),
            ["en"] = ("en", null),
            ["ja"] = ("en", "日语尚未支持 → 英语（ParamUnify 路线图 P3）"),
            ["multi"] = ("zh-en", "多语言 → 中英双语"),
        };

    /// <summary>内容类型 → 拼进 prompt 的英文语义短语。</summary>
    public static readonly IReadOnlyDictionary<string, string> ContentTypeToPromptFragment =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["myth"] = "mythology, folk legends and traditional tales",
            ["history"] = "historical figures, civilizations and human stories",
            ["litfilm"] = "literary references and notable film locations",
            ["nature"] = "geography, ecology and natural wonders",
            ["urban"] = "cities, architecture and contemporary culture",
            ["sound"] = "ambient soundscape and acoustic atmosphere",
        };

    /// <summary>叙述语气 → TTS 音色标签提示。</summary>
    public static readonly IReadOnlyDictionary<string, string> NarrativeStyleToVoiceTrait =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["whisper"] = "soft", ["academic"] = "clear", ["traveler"] = "warm",
            ["epic"] = "deep", ["children"] = "bright",
        };

    // ---------- L1 默认值

    /// <summary>上限（§2.4 / §6.1）。</summary>
    public const int ContentTypesMax = 5;
    /// <summary>
    /// Declared limit alongside ContentTypesMax. Nothing in this class checks lists against either
    /// limit.
    /// </summary>
    public const int BlockedTypesMax = 12;

    /// <summary>
    /// Each default below is a member of the matching value set above, so IsValid accepts it.
    /// </summary>
    public static class L1Defaults
    {
        public const string UsageScenario = "browse";
        public const string Language = "zh-CN";
        public const string NarrativeStyle = "traveler";
        public const string VisualTheme = "arctic";
        public const string SocialMode = "solo";
        /// <summary>
        /// The default is "mixed", so callers must go through ResolveLengthHint to get a length
        /// hint the generator accepts. With the default scenario "browse", that resolves to
        /// "medium".
        /// </summary>
        public const string ContentDuration = "mixed";
        /// <summary>推送窗口起止小时（默认 21:00 → 23:00）。</summary>
        public const int PushWindowStart = 21, PushWindowEnd = 23;
    }

    /// <summary>字典域中文标签。
    /// 未登记的值原样回传，交由调用方区分"中文标签缺失"与"跨项目词汇"。</summary>
    private static readonly Dictionary<string, string> Labels =
        new(StringComparer.OrdinalIgnoreCase)
    {
        // UsageScenario
        ["sleep"] = "睡前", ["family"] = "亲子", ["commute"] = "通勤",
        ["research"] = "研究", ["browse"] = "漫游",
        // ContentTypeId
        ["myth"] = "神话传说", ["history"] = "历史人文", ["litfilm"] = "文学影视",
        ["nature"] = "自然地理", ["urban"] = "城市现代", ["sound"] = "声音环境",
        // PrefLanguage
        ["zh-CN"] = "普通话", ["zh-HK"] = "粤语", ["en"] = "English",
        ["ja"] = "日本語", ["multi"] = "多语言",
        // NarrativeStyle
        ["whisper"] = "低语", ["academic"] = "学者", ["traveler"] = "旅人",
        ["epic"] = "史诗", ["children"] = "童趣",
        // VisualTheme
        ["arctic"] = "极地", ["parchment"] = "古地图", ["minimal"] = "简约",
        ["cyber"] = "赛博", ["watercolor"] = "水彩",
        // SocialMode
        ["solo"] = "独自", ["friends"] = "好友", ["community"] = "社区", ["creator"] = "创作者",
        // ContentDuration
        ["short"] = "短（约 3-5 分钟）", ["medium"] = "中（约 6-12 分钟）",
        ["long"] = "长（约 15 分钟+）", ["mixed"] = "混合（随场景）",
    };

    /// <summary>
    /// Null gives an empty string, and an unlisted value is returned unchanged. For example,
    /// Label("SLEEP") finds the sleep label because the lookup is case-insensitive, while
    /// Label("ea") returns "ea" because region codes have no entries. One shared dictionary means a
    /// key that appears in two value sets can carry only one label.
    /// </summary>
    public static string Label(string? value)
        => value is not null && Labels.TryGetValue(value, out var zh) ? zh : value ?? "";

    /// <summary>场景 emoji。未知值给中性 ◇。</summary>
    public static string ScenarioEmoji(string? scenario) => scenario?.ToLowerInvariant() switch
    {
        "sleep" => "😴",
        "family" => "👨‍👩‍👧",
        "commute" => "🚇",
        "research" => "🔬",
        "browse" => "☁️",
        _ => "◇",
    };

    /// <summary>值域校验（§6.4）：值须属于所列域，大小写不敏感。</summary>
    public static bool IsValid(IReadOnlyList<string> domain, string? value)
        => !string.IsNullOrWhiteSpace(value)
           && domain.Contains(value!, StringComparer.OrdinalIgnoreCase);

    /// <summary>mixed → 具体 lengthHint（场景定时长，契约 §10.1）。</summary>
    public static string ResolveLengthHint(string duration, string scenario)
        => duration.Equals("mixed", StringComparison.OrdinalIgnoreCase)
           && MixedDurationByScenario.TryGetValue(scenario, out var concrete)
            ? concrete
            : DurationToLengthHint.TryGetValue(duration, out var hint) ? hint : "medium";
}
