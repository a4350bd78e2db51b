namespace BRINOTRO.LocMind.Persona;

/// <summary>一个人格预设：系统提示词与推荐的采样参数（见 PersonaPresets.All）。</summary>
public sealed class PersonaPreset
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Tagline { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string SystemPrompt { get; init; } = string.Empty;
    public double Temperature { get; init; } = 0.8;
    public double TopP { get; init; } = 0.9;
    public int MaxTokens { get; init; } = 512;
    /// <summary>UI 强调色。</summary>
    public string Accent { get; init; } = "#7B68EE";
    /// <summary>未知 Id 时回落到的默认人格。</summary>
    public bool IsDefault { get; init; }
}
