/*
 * Maps a skill package from YAML keys onto classes: metadata, trigger phrases, parameter
 * definitions, and ordered steps with optional element selectors. Two runtime-only fields are
 * excluded from YAML. ResolveStepsWithParams builds new step objects in which {{name}}
 * placeholders are replaced by the supplied values, so the stored steps remain reusable templates.
 * Property initialisers supply defaults, such as category "custom" and a 10-second step timeout,
 * for keys the file omits.
 */
using YamlDotNet.Serialization;

namespace BRINOTRO.TrayTool.Bridge.Skills;

/// <summary>
/// .brinotro-skill 技能包静态结构（纯 Core 模型，无 WPF 依赖）。
/// 序列化格式：YAML。
/// </summary>
public sealed class SkillScript
{
    // ── 元数据 ────────────────────────────────────────────────────────
    [YamlMember(Alias = "skill_id")]   public string SkillId     { get; set; } = string.Empty;
    [YamlMember(Alias = "schema_version")] public string SchemaVersion { get; set; } = "1.0";
    /// <summary>
    /// When the key is omitted, "1.0.0" is still checked against the running version by the
    /// registry scan.
    /// </summary>
    [YamlMember(Alias = "min_brinotro_version")] public string MinBrinotroVersion { get; set; } = "1.0.0";

    /// <summary>
    /// The registry combines title, English title, description and trigger phrases into its search
    /// text.
    /// </summary>
    [YamlMember(Alias = "title")]      public string Title       { get; set; } = string.Empty;
    [YamlMember(Alias = "title_en")]   public string TitleEn     { get; set; } = string.Empty;
    [YamlMember(Alias = "description")] public string Description { get; set; } = string.Empty;
    /// <summary>
    /// The registry sorts and filters by this value, so skills without a category are grouped under
    /// "custom".
    /// </summary>
    [YamlMember(Alias = "category")]   public string Category    { get; set; } = "custom";
    [YamlMember(Alias = "icon")]       public string Icon        { get; set; } = "skill_default";
    [YamlMember(Alias = "author")]     public string Author      { get; set; } = string.Empty;
    [YamlMember(Alias = "version")]    public string Version     { get; set; } = "1.0.0";

    // ── 触发短语 ──────────────────────────────────────────────────────
    [YamlMember(Alias = "trigger_phrases")]
    public List<string> TriggerPhrases { get; set; } = new();

    // ── 参数 ──────────────────────────────────────────────────────────
    [YamlMember(Alias = "parameters")]
    public List<SkillParameter> Parameters { get; set; } = new();

    // ── 执行步骤 ──────────────────────────────────────────────────────
    [YamlMember(Alias = "steps")]
    public List<SkillStep> Steps { get; set; } = new();

    // ── 运行时字段（不序列化）────────────────────────────────────────
    [YamlIgnore]
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the UTC time the object was created; YamlIgnore keeps both fields out of files.
    /// </summary>
    [YamlIgnore]
    public DateTime LoadedAt { get; set; } = DateTime.UtcNow;

    /// <summary>将参数值代入所有 Step 模板，返回展开后的 Step 列表。</summary>
    public List<SkillStep> ResolveStepsWithParams(IReadOnlyDictionary<string, string> paramValues)
    {
        // Capacity is preset to the number of template steps, since there is exactly one output
        // step per template step.
        var result = new List<SkillStep>(Steps.Count);
        foreach (var step in Steps)
        {
            // Each output step is a fresh copy. A null Target, Value or selector string (except
            // ClassName) becomes an empty string after substitution. ClassName, StepId, Type and
            // the condition fields are copied without substitution.
            result.Add(new SkillStep
            {
                StepId      = step.StepId,
                Type        = step.Type,
                Description = ReplaceVars(step.Description, paramValues),
                Target      = ReplaceVars(step.Target ?? string.Empty, paramValues),
                Value       = ReplaceVars(step.Value  ?? string.Empty, paramValues),
                Selector    = step.Selector is null ? null : new SkillElementSelector
                {
                    AutomationId = ReplaceVars(step.Selector.AutomationId ?? string.Empty, paramValues),
                    Name         = ReplaceVars(step.Selector.Name         ?? string.Empty, paramValues),
                    ClassName    = step.Selector.ClassName,
                    XPath        = ReplaceVars(step.Selector.XPath        ?? string.Empty, paramValues),
                    CssSelector  = ReplaceVars(step.Selector.CssSelector  ?? string.Empty, paramValues),
                },
                TimeoutSec  = step.TimeoutSec,
                OnSuccess   = step.OnSuccess,
                OnFail      = step.OnFail,
                ContinueOnError = step.ContinueOnError,
                ConditionType  = step.ConditionType,
                ConditionValue = step.ConditionValue,
            });
        }
        // The original Steps list is left untouched, so the same skill can be resolved again with
        // other values.
        return result;
    }

    private static string ReplaceVars(string template, IReadOnlyDictionary<string, string> values)
    {
        // A null or empty template is returned unchanged.
        if (string.IsNullOrEmpty(template)) return template;
        // The interpolated pattern is the key in double braces: key "city" with value "Paris"
        // turns "Weather in {{city}}" into "Weather in Paris". Matching is ordinal and
        // case-sensitive, and placeholders without a supplied value stay in the text.
        foreach (var (key, val) in values)
            template = template.Replace($"{{{{{key}}}}}", val, StringComparison.Ordinal);
        return template;
    }
}

/// <summary>参数定义。</summary>
public sealed class SkillParameter
{
    [YamlMember(Alias = "name")]        public string Name        { get; set; } = string.Empty;
    [YamlMember(Alias = "label")]       public string Label       { get; set; } = string.Empty;
    [YamlMember(Alias = "label_en")]    public string LabelEn     { get; set; } = string.Empty;
    [YamlMember(Alias = "type")]        public string Type        { get; set; } = "text";
    /// <summary>
    /// Defaults to false when the YAML omits the key.
    /// </summary>
    [YamlMember(Alias = "required")]    public bool   Required    { get; set; }
    [YamlMember(Alias = "default")]     public string Default     { get; set; } = string.Empty;
    [YamlMember(Alias = "description")] public string Description { get; set; } = string.Empty;
    /// <summary>
    /// An omitted options list stays empty, never null.
    /// </summary>
    [YamlMember(Alias = "options")]     public List<string> Options { get; set; } = new();
    [YamlMember(Alias = "placeholder")] public string Placeholder { get; set; } = string.Empty;
    /// <summary>
    /// Min and Max stay null when the YAML does not give them.
    /// </summary>
    [YamlMember(Alias = "min")]         public double? Min        { get; set; }
    [YamlMember(Alias = "max")]         public double? Max        { get; set; }
    [YamlMember(Alias = "validation")]  public string Validation  { get; set; } = string.Empty;
}

/// <summary>执行步骤定义。</summary>
public sealed class SkillStep
{
    [YamlMember(Alias = "step_id")]     public string StepId      { get; set; } = string.Empty;
    [YamlMember(Alias = "type")]        public string Type        { get; set; } = string.Empty; // 步骤类型字符串
    [YamlMember(Alias = "description")] public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Target and Value may be null here; resolution turns null into an empty string.
    /// </summary>
    [YamlMember(Alias = "target")]      public string? Target     { get; set; }
    [YamlMember(Alias = "value")]       public string? Value      { get; set; }
    [YamlMember(Alias = "selector")]    public SkillElementSelector? Selector { get; set; }
    /// <summary>
    /// Each step waits 10 seconds unless timeout_sec sets another value.
    /// </summary>
    [YamlMember(Alias = "timeout_sec")] public int TimeoutSec     { get; set; } = 10;
    [YamlMember(Alias = "on_success")]  public string? OnSuccess  { get; set; }
    [YamlMember(Alias = "on_fail")]     public string? OnFail     { get; set; }
    /// <summary>
    /// Defaults to false when the key is absent.
    /// </summary>
    [YamlMember(Alias = "continue_on_error")] public bool ContinueOnError { get; set; }
    [YamlMember(Alias = "condition_type")]  public string? ConditionType  { get; set; }
    [YamlMember(Alias = "condition_value")] public string? ConditionValue { get; set; }
}

/// <summary>元素选择器。</summary>
public sealed class SkillElementSelector
{
    /// <summary>
    /// Every selector field is optional. During resolution, all fields except ClassName go through
    /// placeholder substitution.
    /// </summary>
    [YamlMember(Alias = "automation_id")] public string? AutomationId { get; set; }
    [YamlMember(Alias = "name")]          public string? Name         { get; set; }
    [YamlMember(Alias = "class_name")]    public string? ClassName    { get; set; }
    [YamlMember(Alias = "xpath")]         public string? XPath        { get; set; }
    [YamlMember(Alias = "css")]           public string? CssSelector  { get; set; }
}
