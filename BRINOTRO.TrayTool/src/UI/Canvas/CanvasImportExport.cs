/*
 * Exports a canvas document as a JSON file and imports such files back. On export the document is
 * deep-copied by a serialize/deserialize round trip, wrapped in a package that carries the schema
 * version, a UTC timestamp and an exporter label, and written as UTF-8. On import the file is read
 * and the schema version is taken from the root, defaulting to 1 when absent. The document is
 * taken from either the wrapped package or a bare document at the root, then deserialized and
 * passed through version migration. Export throws on bad arguments, while import reports every
 * failure through a result record.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>
/// Envelope written by ExportAsync, which overwrites all three metadata defaults with its own
/// values.
/// </summary>
public sealed class CanvasExportPackage
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 3;

    [JsonPropertyName("exportedAt")]
    public string ExportedAt { get; set; } = DateTime.UtcNow.ToString("o");

    [JsonPropertyName("exportedBy")]
    public string ExportedBy { get; set; } = "BRINOTRO TrayTool";

    [JsonPropertyName("document")]
    public OcCanvasDocument Document { get; set; } = null!;
}

/// <summary>
/// On failure Document is null and ErrorMessage is set, and SchemaVersion is 0 unless the version
/// was already read when deserialization returned null.
/// </summary>
public sealed record CanvasImportResult(
    bool            Success,
    OcCanvasDocument? Document,
    int             SchemaVersion,
    string?         ErrorMessage);

public static class CanvasImportExport
{
    private const string Tag = "[CanvasImportExport]";

    /// <summary>
    /// Shared by export, import and cloning so both directions use the same camelCase naming; the
    /// explicit JsonPropertyName attributes on the package take precedence over the naming policy.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented          = true,
        PropertyNamingPolicy   = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Must agree with the package's default of 3; MigrateDocument compares incoming versions
    /// against it.
    /// </summary>
    private const int    CurrentSchema  = 3;
    private const string FileExtension  = ".occanvas";

    public static async Task ExportAsync(
        OcCanvasDocument document,
        string           filePath,
        string           appVersion = "BRINOTRO TrayTool",
        CancellationToken ct        = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("导出路径不能为空", nameof(filePath));

        // The package holds the copy, so the caller's document is never placed in it.
        var sanitized = SanitizeForExport(document);

        var package = new CanvasExportPackage
        {
            SchemaVersion = CurrentSchema,
            ExportedAt    = DateTime.UtcNow.ToString("o"),
            ExportedBy    = appVersion,
            Document      = sanitized,
        };

        var json = JsonSerializer.Serialize(package, _jsonOpts);
        await File.WriteAllTextAsync(filePath, json, System.Text.Encoding.UTF8, ct).ConfigureAwait(false);

        // Size is whole kilobytes of characters by integer division, e.g. 2,500 characters logs
        // 2KB; the counts are read from the original document.
        SpryLogger.Instance.Info(Tag,
            $"画布已导出: {Path.GetFileName(filePath)} ({json.Length / 1024}KB, " +
            $"nodes={document.Nodes.Count}, edges={document.Edges.Count})");
    }

    public static async Task<CanvasImportResult> ImportAsync(
        string            filePath,
        CancellationToken ct = default)
    {
        // A missing file yields a failure with schema 0 instead of an exception.
        if (!File.Exists(filePath))
            return Fail(0, "文件不存在: " + filePath);

        try
        {
            var json = await File.ReadAllTextAsync(filePath, System.Text.Encoding.UTF8, ct)
                                 .ConfigureAwait(false);

            using var doc = JsonDocument.Parse(json);

            // Files without schemaVersion are treated as version 1, so they receive every
            // migration step; a non-numeric value makes GetInt32 throw into the general catch
            // below.
            int schemaVersion = 1;
            if (doc.RootElement.TryGetProperty("schemaVersion", out var svEl))
                schemaVersion = svEl.GetInt32();

            JsonElement docEl;
            // Packages nest the document under "document"; any root lacking that property is read
            // as a bare document.
            if (doc.RootElement.TryGetProperty("document", out var nested))
                docEl = nested;
            else
                docEl = doc.RootElement;

            var canvasDoc = JsonSerializer.Deserialize<OcCanvasDocument>(docEl.GetRawText(), _jsonOpts);
            if (canvasDoc is null)
                return Fail(schemaVersion, "文档节点反序列化失败");

            // Newer files are still loaded, and properties this version does not know are skipped
            // by the deserializer.
            if (schemaVersion > CurrentSchema)
            {
                SpryLogger.Instance.Warn(Tag,
                    $"导入文件 schema={schemaVersion} > 当前 schema={CurrentSchema}，" +
                    $"部分字段可能被忽略，建议升级 BRINOTRO 版本");
            }

            canvasDoc = MigrateDocument(canvasDoc, schemaVersion);

            SpryLogger.Instance.Info(Tag,
                $"画布已导入: {Path.GetFileName(filePath)} (schema={schemaVersion}, " +
                $"nodes={canvasDoc.Nodes.Count})");

            return new CanvasImportResult(true, canvasDoc, schemaVersion, null);
        }
        catch (JsonException ex)
        {
            // Malformed JSON is reported without logging, and the schema is reported as 0 even if
            // it had been read.
            return Fail(0, "JSON 解析失败: " + ex.Message);
        }
        catch (Exception ex)
        {
            // Everything else, including I/O errors and cancellation through ct, is logged and
            // returned as a failure.
            SpryLogger.Instance.Error(Tag, "导入失败", ex);
            return Fail(0, ex.Message);
        }
    }

    public static OcCanvasDocument SanitizeForExport(OcCanvasDocument original)
    {
        // Only what the serializer writes survives the copy, and properties that are null are not
        // written at all.
        var cloned = JsonSerializer.Serialize(original, _jsonOpts);
        return JsonSerializer.Deserialize<OcCanvasDocument>(cloned, _jsonOpts)!;
    }

    private static OcCanvasDocument MigrateDocument(OcCanvasDocument doc, int fromVersion)
    {
        // Current or newer versions are returned unchanged and nothing is logged.
        if (fromVersion >= CurrentSchema) return doc;

        // Versions below 2 get the edges fix; version 2 passes straight through and is only logged
        // as migrated.
        if (fromVersion < 2)
        {
            // v1→v2: edges 字段之前可能不存在
            doc.Edges ??= new List<OcCanvasEdge>();
        }

        SpryLogger.Instance.Info(Tag, $"画布文档已从 v{fromVersion} 迁移至 v{CurrentSchema}");
        return doc;
    }

    /// <summary>
    /// Uses local time at second resolution, so two exports within the same second get the same
    /// name.
    /// </summary>
    public static string GetDefaultExportFileName()
        => $"oc_canvas_{DateTime.Now:yyyyMMdd_HHmmss}{FileExtension}";

    /// <summary>
    /// Checks only existence and a case-insensitive extension match; the contents are not parsed.
    /// </summary>
    public static bool IsValidCanvasFile(string filePath)
        => !string.IsNullOrEmpty(filePath)
            && File.Exists(filePath)
            && string.Equals(Path.GetExtension(filePath), FileExtension, StringComparison.OrdinalIgnoreCase);

    private static CanvasImportResult Fail(int schema, string msg)
        => new(false, null, schema, msg);
}
