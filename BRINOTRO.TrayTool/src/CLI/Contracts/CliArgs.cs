/*
 * Wraps a name-to-value map and reads entries back as typed values. Each getter returns its
 * default when the name is absent, maps to null, or cannot be converted. Values already of the
 * target type pass through unchanged. Anything else is converted from its ToString text, with
 * numbers parsed under the invariant culture.
 */
using System.Globalization;

namespace BRINOTRO.TrayTool.CLI.Contracts;

/// <summary>
/// CLI 参数集合：提供类型化 Getter（GetString/GetInt/GetFloat/GetBool/GetEnum）。
/// </summary>
public sealed class CliArgs
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly IReadOnlyDictionary<string, object?> _values;
    public CliArgs(IReadOnlyDictionary<string, object?> values) => _values = values;

    /// <summary>空参数单例</summary>
    public static CliArgs Empty { get; } = new(new Dictionary<string, object?>());

    // ---------- 类型化 Getter ----------

    public bool Has(string name) => _values.ContainsKey(name) && _values[name] is not null;

    public string GetString(string name, string def = "")
    {
        if (!_values.TryGetValue(name, out var v) || v is null) return def;
        return v.ToString() ?? def;
    }

    public int GetInt(string name, int def = 0)
    {
        if (!_values.TryGetValue(name, out var v) || v is null) return def;
        if (v is int i) return i;
        // Integer style rejects decimals, so "1.5" returns def rather than 1.
        return int.TryParse(v.ToString(), NumberStyles.Integer, Inv, out var x) ? x : def;
    }

    public float GetFloat(string name, float def = 0f)
    {
        if (!_values.TryGetValue(name, out var v) || v is null) return def;
        if (v is float f) return f;
        if (v is double d) return (float)d;
        // NumberStyles.Float allows no group separators, so "1,5" yields def, not 1.5.
        return float.TryParse(v.ToString(), NumberStyles.Float, Inv, out var x) ? x : def;
    }

    public bool GetBool(string name, bool def = false)
    {
        if (!_values.TryGetValue(name, out var v) || v is null) return def;
        if (v is bool b) return b;
        // Accepts "true" or "false" in any case; "1" or "yes" fall back to def.
        return bool.TryParse(v.ToString(), out var x) ? x : def;
    }

    public string GetEnum(string name, string def = "")
        => GetString(name, def).ToLowerInvariant();
}
