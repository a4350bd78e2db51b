/*
 * Describes one capability parameter (its name, type, requirement, position, default, numeric
 * bounds and allowed enum values) and formats it as a help line.
 */
namespace BRINOTRO.TrayTool.CLI.Contracts;

/// <summary>
/// 能力参数定义。空 Parameters 表示能力吃 arg0 旧字符串（向下兼容）。
/// </summary>
public sealed record ParamSpec
{
    public required string Name { get; init; }
    public CliParamType Type { get; init; } = CliParamType.String;
    public bool Required { get; init; }
    public bool Positional { get; init; }
    public object? Default { get; init; }
    public double? Min { get; init; }
    public double? Max { get; init; }
    public IReadOnlyList<string>? EnumValues { get; init; }
    public string Help { get; init; } = string.Empty;

    /// <summary>参数行 help 文本。</summary>
    public string ToHelpLine()
    {
        var name = Positional ? $"<{Name}>" : $"--{Name}";
        var type = Type switch
        {
            CliParamType.Bool   => "bool",
            CliParamType.Int    => Min.HasValue || Max.HasValue ? $"int {FmtRange()}" : "int",
            CliParamType.Float  => Min.HasValue || Max.HasValue ? $"float {FmtRange()}" : "float",
            CliParamType.Enum   => EnumValues is { Count: > 0 }
                                   ? string.Join("|", EnumValues) : "enum",
            _                   => "string",
        };
        // Required takes precedence over Default, so a required parameter never shows its default.
        var req  = Required ? " (必填)" : (Default is not null ? $" (默认 {Default})" : "");
        // Example: Name "count", Int, Min 1, Max 10, Default 5, Help "repeat" gives "  --count
        // <int 1..10> (默认 5)  repeat". TrimEnd drops the trailing gap when Help is empty.
        return $"  {name} <{type}>{req}  {Help}".TrimEnd();
    }

    private string FmtRange() => (Min, Max) switch
    {
        ({ } min, { } max) => $"{Trim(min)}..{Trim(max)}",
        ({ } min, _)       => $">={Trim(min)}",
        (_, { } max)       => $"<={Trim(max)}",
        _                  => string.Empty
    };

    /// <summary>
    /// Whole numbers print without decimals (1.0 becomes "1"); others keep up to three places
    /// (1.23456 becomes "1.235").
    /// </summary>
    private static string Trim(double d) => d == Math.Floor(d) ? ((long)d).ToString() : d.ToString("0.###");
}
