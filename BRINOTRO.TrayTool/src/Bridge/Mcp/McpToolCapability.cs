/*
 * Wraps one tool from a connected MCP server as a command capability, so it gets the shared
 * argument checks, risk gating and result reporting. At construction the tool's JSON Schema
 * becomes a parameter list with cleaned-up names, and a map records each cleaned name's real name.
 * When invoked, only the arguments that were both declared and supplied are collected and renamed
 * back. Any that were folded into JSON text are parsed again before the server call. The reply's
 * text blocks become the message, and the whole result is attached as JSON.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using BRINOTRO.TrayTool.CLI.Contracts;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace BRINOTRO.TrayTool.Bridge.Mcp;

/// <summary>
/// 把一个已缓存的 MCP 工具（<see cref="McpClientTool"/>）装配为本工具箱的一个 <see cref="CliCapabilityBase"/>，
/// 经本工具箱统一的 <see cref="CliCapabilityRegistry"/> 注册、被命令面路由器解析后执行 —— 复用命令面已有的参数校验、
/// 风险门控、执行→校验→报告闭环，不另起一套调度。
/// 命令标识 <c>mcp.&lt;服务器名&gt;.&lt;工具名&gt;</c>（<see cref="M:BRINOTRO.TrayTool.Bridge.Mcp.McpToolCapability.SanitizeName(System.String)"/> 清洗非法字符）；
/// 拿到 JsonSchema 并清洗参数名（方案 B：Parameters 由 JsonSchema 驱动、对模型/场景是一等公民，
/// 方案 C InvokeAsync 只做运行时字典透传不改；清洗名 + 真实映射二者兼得）；
/// 调用用 CallAsync；结果取 ContentBlock 的 Text（非文本块序列化为 JSON 兜底）。
/// </summary>
public sealed class McpToolCapability : CliCapabilityBase
{
    /// <summary>
    /// Server key used to look up the live session and client in McpToolManager; it also forms the
    /// command id.
    /// </summary>
    private readonly string _serverId;
    private readonly string _serverName;
    private readonly string _originalToolName;   // 发给 MCP 服务端的真实工具名（未清洗）
    /// <summary>
    /// Filled by BuildParameters with one entry for every schema property, keyed by the cleaned
    /// name that appears in Parameters.
    /// </summary>
    private readonly Dictionary<string, string> _nameMap; // 清洗名 → 真实名（只含参数）
    /// <summary>
    /// Cleaned names of array, object or untyped properties, which callers pass as JSON text.
    /// </summary>
    private readonly HashSet<string> _jsonParams; // 声明为 json 类型的参数清洗名（InvokeAsync 要解析 JSON 文本）

    /// <summary>底层 MCP 工具（可取 <see cref="McpClientTool.ProtocolTool"/> 或 <see cref="McpClientTool.JsonSchema"/>）。</summary>
    public McpClientTool Tool { get; }

    internal McpToolCapability(McpServerEntry entry, McpClientTool tool, CliRiskLevel risk)
    {
        _serverId = entry.Id;
        // A blank display name falls back to the server id.
        _serverName = string.IsNullOrWhiteSpace(entry.Name) ? entry.Id : entry.Name;
        Tool = tool;
        _originalToolName = tool.Name;
        // Only the tool name is cleaned; for example, server "fs" and tool "read-file" give
        // "mcp.fs.read_file".
        CommandId = "mcp." + entry.Id + "." + SanitizeName(tool.Name);
        Summary = BuildSummary(tool.Description, entry);
        RiskLevel = risk;

        // Ordinal comparison matches the way the names are looked up in InvokeAsync.
        _nameMap = new Dictionary<string, string>(StringComparer.Ordinal);
        // The map must exist before this call because BuildParameters fills it; _jsonParams is
        // created by the same call.
        Parameters = BuildParameters(ToJsonObject(tool.JsonSchema), _nameMap, out _jsonParams);
    }

    /// <summary>统一命令标识：mcp.&lt;服务器名&gt;.&lt;工具名&gt;（已清洗非法字符）。</summary>
    public override string CommandId { get; }

    /// <summary>一句话摘要（MCP 工具 description + 服务器名尾）。</summary>
    public override string Summary { get; }

    /// <summary>从 JsonSchema 转换而来的形参表（含清洗名 → 真实名映射）。</summary>
    public override IReadOnlyList<ParamSpec> Parameters { get; }

    /// <summary>风险等级（由调用方按服务器配置传入）。</summary>
    public override CliRiskLevel RiskLevel { get; }

    /// <summary>外部能力不需要编写工具箱能力；OS 门控由 MCP 宿主的权限/风险决定。</summary>
    public override CliBuildRequirement RequiredBuild => CliBuildRequirement.Full;

    /// <summary>
    /// Fails early unless the manager reports the session state as exactly "connected"; null means
    /// the invocation may go ahead.
    /// </summary>
    public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
    {
        if (McpToolManager.Instance.GetSessionState(_serverId) != "connected")
            return Task.FromResult<CliResult?>(CliResult.Fail(CliReason.McpNotConnected, CommandId,
                $"MCP 服务器 {_serverId} 未连接（mcp.status 查看；mcp.connect {_serverId} 手动连接）"));
        return Task.FromResult<CliResult?>(null);
    }

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // Checks the connection again because the session can drop between validation and
        // invocation.
        var client = McpToolManager.Instance.GetClient(_serverId);
        if (client == null)
            return CliResult.Fail(CliReason.McpNotConnected, CommandId, $"MCP 服务器 {_serverId} 未连接");

        // 组装参数字典（只含已声明且已传入的参数，按清洗名映射回真实名）
        var arguments = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Walks declared parameters rather than the supplied arguments, so undeclared extra
        // arguments are never forwarded.
        foreach (var p in Parameters)
        {
            if (!inv.Args.Has(p.Name)) continue;
            // Reads each value with the typed getter that matches its type; Enum and String both
            // fall to the string getter.
            object? raw = p.Type switch
            {
                CliParamType.Int => inv.Args.GetInt(p.Name),
                CliParamType.Float => inv.Args.GetFloat(p.Name),
                CliParamType.Bool => inv.Args.GetBool(p.Name),
                _ => inv.Args.GetString(p.Name)
            };
            // json 类型参数：字符串解析为 JsonNode，否则服务端会把 JSON 文本当字符串传（方案 C InvokeAsync 透传修正）
            if (_jsonParams.Contains(p.Name) && raw is string jsonText && !string.IsNullOrWhiteSpace(jsonText))
            {
                // For example, the text "[1,2]" becomes a JSON array node; blank text or
                // non-string values are left as they are.
                try { raw = JsonNode.Parse(jsonText); }
                catch (JsonException) { /* 解析失败按原始字符串透传，交服务端返回校验错 */ }
            }
            // Sends the argument under its real schema name, so a cleaned "a_b" goes out as "a-b".
            arguments[_nameMap.TryGetValue(p.Name, out var orig) ? orig : p.Name] = raw;
        }

        var sw = Stopwatch.StartNew();
        CallToolResult result;
        try
        {
            // Uses the cached tool object directly; the client fetched above only serves as the
            // connection check.
            result = await Tool.CallAsync(arguments, cancellationToken: ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation from the caller's token is reported as a timeout; a cancellation
            // from any other source falls through to the transport-error branch.
            return CliResult.Fail(CliReason.McpTimeout, CommandId, $"MCP 调用超时或被取消（{sw.ElapsedMilliseconds} ms）");
        }
        catch (Exception ex)
        {
            return CliResult.Fail(CliReason.McpTransportError, CommandId, "MCP 调用失败：" + Truncate(ex.Message, 300));
        }
        sw.Stop();

        var text = ExtractText(result);
        // IsError is nullable, so a missing flag counts as success.
        if (result.IsError == true)
            return CliResult.Fail(CliReason.McpToolResultError, CommandId,
                "MCP 工具返回错误：" + Truncate(string.IsNullOrEmpty(text) ? "(无错误详情)" : text, 500));

        // Structured payload for the report: ids, the joined text, the full serialized result
        // (null if serialization fails) and the elapsed time.
        var data = new Dictionary<string, object?>
        {
            ["server"] = _serverId,
            ["tool"] = _originalToolName,
            ["command"] = CommandId,
            ["text"] = text,
            ["json"] = TrySerialize(result),
            ["elapsedMs"] = sw.ElapsedMilliseconds
        };
        // The message is capped at 200 characters plus an ellipsis; the full text is kept in data.
        return CliResult.Ok(CommandId, Truncate(string.IsNullOrEmpty(text) ? "调用成功" : text, 200), data);
    }

    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // Any risk level other than Mid or High is described as Low.
        var lines = new List<string>
        {
            $"将调用 MCP 工具：{_serverId}/{_originalToolName}（命令面 {CommandId}）",
            $"服务器：{_serverName}",
            RiskLevel switch
            {
                CliRiskLevel.Mid => "风险：Mid —— 第三方工具默认门控（一次确认 + 审计）",
                CliRiskLevel.High => "风险：High —— 第三方工具（用户已将该服务器标记为高危），二次确认后执行",
                _ => "风险：Low —— 该服务器已被标记为低危（仅审计）"
            }
        };
        // Previews every supplied value through the string getter, whatever its declared type.
        var pv = Parameters.Where(p => inv.Args.Has(p.Name))
            .Select(p => $"  {p.Name} = {inv.Args.GetString(p.Name)}").ToList();
        lines.Add(pv.Count > 0 ? "参数：\n" + string.Join("\n", pv) : "参数：无");
        return Task.FromResult(CliResult.DryRunResult(CommandId, lines, "MCP 工具干跑预览"));
    }

    // ── JsonSchema → ParamSpec 转换（方案 B）────────────────────────────

    private static JsonObject? ToJsonObject(JsonElement schema)
    {
        // A schema that is not an object, or that fails to re-parse, yields null, and the tool
        // then has no parameters.
        if (schema.ValueKind != JsonValueKind.Object) return null;
        try { return JsonNode.Parse(schema.GetRawText()) as JsonObject; } catch { return null; }
    }

    private static IReadOnlyList<ParamSpec> BuildParameters(JsonObject? schema,
        Dictionary<string, string> nameMap, out HashSet<string> jsonParams)
    {
        jsonParams = new HashSet<string>(StringComparer.Ordinal);
        var props = schema?["properties"] as JsonObject;
        if (props == null || props.Count == 0) return Array.Empty<ParamSpec>();

        var required = new HashSet<string>(StringComparer.Ordinal);
        // Names listed under "required" that are null or empty are skipped.
        if (schema?["required"] is JsonArray req)
            foreach (var n in req) { var s = n?.GetValue<string>(); if (!string.IsNullOrEmpty(s)) required.Add(s); }

        var list = new List<ParamSpec>();
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (origName, node) in props)
        {
            var prop = node as JsonObject;
            var cleanName = SanitizeName(origName);
            var suffix = 2;
            // Name clashes after cleaning get a numeric suffix; for example, "a-b" and "a_b" both
            // clean to "a_b", so the second becomes "a_b_2".
            while (!used.Add(cleanName)) { cleanName = $"{cleanName}_{suffix}"; suffix++; }
            nameMap[cleanName] = origName;

            // For a union type the first non-"null" entry is used, so ["string","null"] gives
            // "string" and ["null"] gives no type.
            var jsonType = prop?["type"] is JsonArray ta
                ? ta.OfType<JsonValue>().Select(tv => tv.TryGetValue<string>(out var ts) ? ts : null)
                    .FirstOrDefault(ts => ts != null && ts != "null")
                : prop?["type"]?.GetValue<string>();
            var desc = prop?["description"]?.GetValue<string>() ?? string.Empty;
            IReadOnlyList<string>? enumValues = null;
            CliParamType paramType;
            // A non-empty enum takes precedence over the declared type.
            if (prop?["enum"] is JsonArray ea && ea.Count > 0)
            {
                paramType = CliParamType.Enum;
                enumValues = ea.Where(n => n != null).Select(n => n!.ToString()).ToList();
            }
            else
            {
                paramType = jsonType switch
                {
                    "boolean" => CliParamType.Bool,
                    "integer" => CliParamType.Int,
                    "number" => CliParamType.Float,
                    "string" => CliParamType.String,
                    _ => CliParamType.String
                };
                // array/object/无类型的可折叠为 json 字符串（模型传 JSON 文本，InvokeAsync 复原）
                if (jsonType == "array" || jsonType == "object" || jsonType == null)
                {
                    jsonParams.Add(cleanName);
                    if (!string.IsNullOrEmpty(desc)) desc += " ";
                    desc += $"（{(jsonType ?? "object")} 型，传 JSON 文本）";
                }
            }

            list.Add(new ParamSpec
            {
                Name = cleanName,
                Type = paramType,
                Required = required.Contains(origName),
                Default = ExtractDefault(prop?["default"]),
                Min = (prop?["minimum"] as JsonValue)?.TryGetValue<double>(out var mn) == true ? mn : null,
                Max = (prop?["maximum"] as JsonValue)?.TryGetValue<double>(out var mx) == true ? mx : null,
                EnumValues = enumValues,
                Help = Truncate(desc, 160)
            });
        }
        return list;
    }

    /// <summary>
    /// Checks string first, then bool, then double, so an integer default of 5 comes back as the
    /// double 5.0; arrays and objects give null.
    /// </summary>
    private static object? ExtractDefault(JsonNode? d)
    {
        if (d is not JsonValue jv) return null;
        if (jv.TryGetValue<string>(out var s)) return s;
        if (jv.TryGetValue<bool>(out var b)) return b;
        if (jv.TryGetValue<double>(out var n)) return n;
        return null;
    }

    // ── 内容块 → 文本 ──────────────────────────────────

    private static string ExtractText(CallToolResult result)
    {
        if (result.Content == null || result.Content.Count == 0) return string.Empty;
        var sb = new System.Text.StringBuilder();
        foreach (var b in result.Content)
        {
            // Reads a Text property by reflection so that any block type exposing text is handled;
            // blocks without text or with empty text are skipped.
            if (b is { } block && block.GetType().GetProperty("Text")?.GetValue(block) is string t && t.Length > 0)
                sb.AppendLine(t);
        }
        // Blocks are joined with newlines, and the trailing newline is trimmed.
        return sb.ToString().TrimEnd();
    }

    private static string? TrySerialize(CallToolResult result)
    {
        // Returns null if serialization throws, so a failure here does not fail the call.
        try { return JsonSerializer.Serialize(result); } catch { return null; }
    }

    // ── 通用辅助 ──────────────────────────────────────────────────────

    private static string BuildSummary(string? toolDesc, McpServerEntry entry) =>
        Truncate(string.IsNullOrWhiteSpace(toolDesc) ? "MCP 工具 " + entry.Id : toolDesc.Trim(), 180) +
        "［MCP:" + (string.IsNullOrWhiteSpace(entry.Name) ? entry.Id : entry.Name) + "］";

    /// <summary>标识符清洗：去非法字符 + 保证合法开头。</summary>
    internal static string SanitizeName(string raw)
    {
        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var ch in raw)
            sb.Append(char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_');
        var result = sb.ToString();
        // For example, "1st-tool" becomes "1st_tool" and then "t_1st_tool"; an empty input gives
        // "t_".
        if (result.Length == 0 || (!char.IsLetter(result[0]) && result[0] != '_')) result = "t_" + result;
        return result;
    }

    /// <summary>
    /// Keeps the first max characters and adds an ellipsis; null or short strings are returned as
    /// they are.
    /// </summary>
    private static string Truncate(string s, int max) =>
        !string.IsNullOrEmpty(s) && s.Length > max ? s[..max] + "…" : s;
}
