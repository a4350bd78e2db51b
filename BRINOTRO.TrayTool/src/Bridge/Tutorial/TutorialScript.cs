using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Tutorial;

/// <summary>一份教程脚本（YAML：tutorial_id / title / steps[] …，snake_case 键）。</summary>
public sealed class TutorialScript
{
    /// <summary>
    /// Keys map through the underscored naming convention, so TutorialId reads tutorial_id and
    /// AffectionReward reads affection_reward. Absent keys keep these defaults.
    /// </summary>
    public string TutorialId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>1 = 入门，数值越大越难（TutorialRegistry.GetAll 按此排序）。</summary>
    public int Difficulty { get; set; } = 1;
    public int AffectionReward { get; set; } = 10;
    public List<TutorialStep> Steps { get; set; } = new();
}

public sealed class TutorialStep
{
    public string Title { get; set; } = string.Empty;
    public string Instruction { get; set; } = string.Empty;
    public string AnchorKey { get; set; } = "bottom-right";
    public string Emotion { get; set; } = "talking";
    public TutorialDemo? Demo { get; set; }
    public bool UserActionRequired { get; set; }
    public TutorialValidation? Validation { get; set; }
    public string HintPhrase { get; set; } = string.Empty;
    /// <summary>纯演示步骤自动推进前的等待秒数。</summary>
    public float AutoAdvanceDelay { get; set; } = 2f;
    [YamlMember(Alias = "success_phrase")]
    public string SuccessPhrase { get; set; } = string.Empty;
}

/// <summary>演示操作；Type 取 <see cref="TutorialDemoType"/>。</summary>
public sealed class TutorialDemo
{
    public string Type { get; set; } = TutorialDemoType.Highlight;
    public string Target { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Keys { get; set; } = string.Empty;
    public float DelayBefore { get; set; } = 0.5f;
    public float DelayAfter { get; set; } = 1.0f;
}

/// <summary>用户动作验证；Type 取 <see cref="TutorialValidationType"/>。</summary>
public sealed class TutorialValidation
{
    public string Type { get; set; } = TutorialValidationType.TimeoutAuto;
    public string Selector { get; set; } = string.Empty;
    public string ExpectedText { get; set; } = string.Empty;
    public int TimeoutSeconds { get; set; } = 30;
    public int MaxRetryDemos { get; set; } = 2;
}

/// <summary>YAML 教程加载（YamlDotNet，snake_case，未知键忽略）。无 ID 或无步骤的脚本视为无效。</summary>
public static class TutorialYamlLoader
{
    /// <summary>
    /// Built once and shared. Unknown keys are skipped instead of failing the whole script.
    /// </summary>
    private static readonly IDeserializer Deserializer = new DeserializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    /// <summary>
    /// Throws on malformed YAML, and only LoadFromFileAsync catches that. Empty input deserializes
    /// to null and returns null, as does a script with no id or no steps.
    /// </summary>
    public static TutorialScript? LoadFromYaml(string yaml)
    {
        var script = Deserializer.Deserialize<TutorialScript>(yaml);
        return script == null || string.IsNullOrWhiteSpace(script.TutorialId) || script.Steps.Count == 0 ? null : script;
    }

    /// <summary>
    /// Read, YAML and access errors are logged and give null. Any other exception, including
    /// cancellation, reaches the caller.
    /// </summary>
    public static async Task<TutorialScript?> LoadFromFileAsync(string path, CancellationToken ct = default)
    {
        try { return LoadFromYaml(await File.ReadAllTextAsync(path, ct)); }
        catch (Exception ex) when (ex is IOException or YamlDotNet.Core.YamlException or UnauthorizedAccessException)
        {
            Logger.Warning($"[TutorialYamlLoader] 加载失败 {path}：{ex.Message}");
            return null;
        }
    }
}
