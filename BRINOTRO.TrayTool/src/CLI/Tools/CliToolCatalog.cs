/*
 * Exposes registered CLI capabilities as tool descriptors and as a JSON catalog. All wraps every
 * capability from CliCommandRegistry in a CliToolDescriptor, sorts them by command id, and caches
 * the list against the registry's Version. For filters that list by exposure, and Find looks one
 * up by name. ExportJson serializes the filtered list with each descriptor's generated JSON Schema
 * embedded as an object.
 */
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using System.Text.Json;

namespace BRINOTRO.TrayTool.CLI.Tools;

/// <summary>
/// 工具描述：ICliCapability 的外部视图（Name 与命令名等价、默认命令名零转换）
/// </summary>
public sealed class CliToolDescriptor
{
    private readonly ICliCapability _cap;
    /// <summary>
    /// Filled on the first read of JsonSchemaText and reused afterwards, since Parameters does not
    /// change after construction.
    /// </summary>
    private string? _schemaText;

    public string Name                         { get; }
    public string Description                  => _cap.Summary;
    public CliRiskLevel Risk                   { get; }
    public bool Reversible                     { get; }
    public CliBuildRequirement Build           { get; }
    public CliExecutionKind Execution          { get; }
    public bool ExternalExposable              { get; }
    /// <summary>MCP annotations</summary>
    public bool ReadOnlyHint                   => Risk == CliRiskLevel.Low;
    public bool DestructiveHint                => false;
    public IReadOnlyList<ParamSpec> Parameters { get; }
    /// <summary>从参数清单惰性生成的 JSON Schema（MCP inputSchema）</summary>
    public string JsonSchemaText               => _schemaText ??= BuildSchemaText(Parameters);

    /// <summary>
    /// Everything except Description is copied from the capability here; Description reads Summary
    /// on each access.
    /// </summary>
    internal CliToolDescriptor(ICliCapability cap)
    {
        _cap        = cap;
        Name        = cap.CommandId;
        Risk        = cap.RiskLevel;
        Reversible  = cap.Reversible;
        Build       = cap.RequiredBuild;
        Execution   = cap.ExecutionKind;
        ExternalExposable = cap.ExternalExposable;
        Parameters  = cap.Parameters;
    }

    private static string BuildSchemaText(IReadOnlyList<ParamSpec> ps)
    {
        var properties = new Dictionary<string, object?>(StringComparer.Ordinal);
        var required   = new List<string>();
        foreach (var p in ps)
        {
            var prop = new Dictionary<string, object?>(StringComparer.Ordinal);
            // Enum and any unmatched type both become "string"; only Enum adds an "enum" list, and
            // only when it has values.
            prop["type"] = p.Type switch
            {
                CliParamType.Bool  => "boolean",
                CliParamType.Int   => "integer",
                CliParamType.Float => "number",
                CliParamType.Enum  => "string",
                _                  => "string",
            };
            if (p.Type == CliParamType.Enum && p.EnumValues is { Count: > 0 }) prop["enum"] = p.EnumValues;
            // For example, an Int parameter with Min 0 and Max 100 becomes
            // {"type":"integer","minimum":0,"maximum":100}.
            if (p.Min.HasValue) prop["minimum"] = p.Min.Value;
            if (p.Max.HasValue) prop["maximum"] = p.Max.Value;
            if (p.Default is not null) prop["default"] = p.Default;
            if (!string.IsNullOrEmpty(p.Help)) prop["description"] = p.Help;
            // A repeated parameter name overwrites the earlier property, while required can then
            // list that name twice.
            properties[p.Name] = prop;
            if (p.Required) required.Add(p.Name);
        }
        var schema = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["type"]       = "object",
            ["properties"] = properties,
            ["additionalProperties"] = false,
        };
        // When no parameter is required, the "required" key is left out entirely rather than
        // written as an empty array.
        if (required.Count > 0) schema["required"] = required;
        return JsonSerializer.Serialize(schema, JsonOptions.Pretty);
    }
}

/// <summary>
/// CLI 工具目录：命令中心是唯一权威（ICliCapability 列表）；本类做暴露面过滤与描述符包装。
/// </summary>
public static class CliToolCatalog
{
    /// <summary>
    /// 全部工具描述（快照缓存，同 Registry.Version 复用）。
    /// Version 变化后下一次调用重建。
    /// </summary>
    private static volatile IReadOnlyList<CliToolDescriptor>? _snapshot;
    /// <summary>
    /// A value of -1 together with a null snapshot means nothing has been cached yet.
    /// </summary>
    private static int _snapshotVersion = -1;

    public static IReadOnlyList<CliToolDescriptor> All()
    {
        // The version is read before building, so that the check before caching can detect a
        // registry change made during the build.
        int curVer = CliCommandRegistry.Instance.Version;
        var snap = _snapshot;
        if (snap != null && _snapshotVersion == curVer) return snap;

        // This build runs without a lock, so concurrent callers that miss the cache may each build
        // their own list.
        var fresh = CliCommandRegistry.Instance.AllCapabilities()
            .OrderBy(c => c.CommandId, StringComparer.Ordinal)
            .Select(c => new CliToolDescriptor(c))
            .ToList();

        // 构建期间 Registry 版本未变化时才写入快照
        if (curVer == CliCommandRegistry.Instance.Version)
        {
            // The list is cached only when the version stayed the same during the build; a list
            // built while the registry changed is still returned but not cached.
            _snapshotVersion = curVer;
            _snapshot = fresh;
        }
        return fresh;
    }

    /// <summary>Local = 全部；其余暴露面 = 排除高风险或 ExternalExposable=false 的命令</summary>
    public static IReadOnlyList<CliToolDescriptor> For(CliToolExposure exposure)
    {
        // Internal returns the cached list itself, while every other exposure gets a newly
        // filtered list on each call.
        if (exposure == CliToolExposure.Internal) return All();
        // Mcp 暴露面必须同时满足两条：风险非 High + ExternalExposable=true
        return All().Where(t => t.Risk != CliRiskLevel.High && t.ExternalExposable).ToList();
    }

    public static CliToolDescriptor? Find(string commandId)
    {
        // The match ignores case; if two ids differ only by case, the first one in ordinal order
        // wins.
        return All().FirstOrDefault(t => t.Name.Equals(commandId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>导出工具目录 JSON（description/schema 来源唯一性）</summary>
    public static string ExportJson(CliToolExposure exposure)
    {
        var tools  = For(exposure);
        // Each schema text is parsed back into a JsonElement so that it nests as a JSON object
        // rather than as a quoted string.
        var output = new
        {
            version          = "2.1.5.0",
            exposure         = exposure.ToString(),
            count            = tools.Count,
            tools            = tools.Select(t => new
            {
                name       = t.Name,
                description= t.Description,
                risk       = t.Risk.ToString(),
                reversible = t.Reversible,
                build      = t.Build.ToString(),
                execution  = t.Execution.ToString(),
                schema     = JsonSerializer.Deserialize<JsonElement>(t.JsonSchemaText),
            }),
        };
        // Every call parses and re-serializes the whole filtered list, and nothing from the output
        // is cached.
        return JsonSerializer.Serialize(output, JsonOptions.Pretty);
    }
}
