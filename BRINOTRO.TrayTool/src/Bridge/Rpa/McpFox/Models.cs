/*
 * Data shapes for the JSON exchanged with McpFox: a crawl result with URL, title, content, page
 * metadata, optional links, an optional quality report with nested flags and an optional error,
 * plus a separate result for interaction operations. Each property takes its JSON key from its
 * JsonPropertyName attribute, so renaming a C# property leaves the wire name unchanged, while
 * editing an attribute string changes it. Metadata keys are snake_case and quality-report keys are
 * camelCase. Non-nullable strings and nested objects start as empty strings or new instances, so
 * an absent key leaves that empty default rather than null.
 */
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Bridge.Rpa.McpFox;

// ==================== 输出结果 ====================

/// <summary>
/// McpFox 爬取结果。
/// </summary>
public sealed class FoxContentResult
{
    [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("content")] public string Content { get; set; } = string.Empty;
    [JsonPropertyName("metadata")] public FoxMetadata Metadata { get; set; } = new();
    /// <summary>
    /// Links, QualityReport and Error are nullable, unlike Metadata. When their keys are absent
    /// they stay null, and callers must check them before use.
    /// </summary>
    [JsonPropertyName("links")] public List<string>? Links { get; set; }
    [JsonPropertyName("qualityReport")] public FoxQualityReport? QualityReport { get; set; }
    [JsonPropertyName("error")] public FoxError? Error { get; set; }

    /// <summary>
    /// Computed only, and JsonIgnore keeps it out of serialized output. A result succeeds when no
    /// error object is present and Content has non-whitespace text, so an error-free result whose
    /// content is only spaces still fails.
    /// </summary>
    [JsonIgnore]
    public bool IsSuccess => Error == null && !string.IsNullOrWhiteSpace(Content);
}

/// <summary>爬取页面的元数据。</summary>
public sealed class FoxMetadata
{
    [JsonPropertyName("fetch_time")] public DateTimeOffset FetchTime { get; set; }
    [JsonPropertyName("response_code")] public int ResponseCode { get; set; }
    [JsonPropertyName("language")] public string Language { get; set; } = string.Empty;
    [JsonPropertyName("word_count")] public int WordCount { get; set; }
    [JsonPropertyName("is_cached")] public bool IsCached { get; set; }
    [JsonPropertyName("cache_age_seconds")] public int CacheAgeSeconds { get; set; }
    [JsonPropertyName("fetch_duration_ms")] public int FetchDurationMs { get; set; }
    [JsonPropertyName("auto_escalated_to_render")] public bool AutoEscalatedToRender { get; set; }
}

/// <summary>内容质量报告。</summary>
public sealed class FoxQualityReport
{
    [JsonPropertyName("qualityScore")] public int QualityScore { get; set; }
    [JsonPropertyName("pageTypeConfidence")] public double PageTypeConfidence { get; set; }
    [JsonPropertyName("extractionStrategy")] public string ExtractionStrategy { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "generic" when the key is absent, unlike the other strings here, which default
    /// to empty.
    /// </summary>
    [JsonPropertyName("pageType")] public string PageType { get; set; } = "generic";
    [JsonPropertyName("qualityFlags")] public FoxQualityFlags QualityFlags { get; set; } = new();
}

/// <summary>质量标志位。</summary>
public sealed class FoxQualityFlags
{
    [JsonPropertyName("lowContentDensity")] public bool LowContentDensity { get; set; }
    [JsonPropertyName("readabilityFailed")] public bool ReadabilityFailed { get; set; }
    [JsonPropertyName("renderRequired")] public bool RenderRequired { get; set; }
    [JsonPropertyName("spaDetected")] public bool SpaDetected { get; set; }
    [JsonPropertyName("cjkContent")] public bool CjkContent { get; set; }
    [JsonPropertyName("contentMayBeIncomplete")] public bool ContentMayBeIncomplete { get; set; }
}

/// <summary>McpFox 错误信息。</summary>
public sealed class FoxError
{
    [JsonPropertyName("code")] public string Code { get; set; } = string.Empty;
    [JsonPropertyName("message")] public string Message { get; set; } = string.Empty;
    [JsonPropertyName("type")] public string Type { get; set; } = string.Empty;
}

// ==================== 交互操作 ====================

/// <summary>交互操作结果。</summary>
public sealed class FoxInteractResult
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("final_url")] public string? FinalUrl { get; set; }
    [JsonPropertyName("page_content_snapshot")] public string? PageContentSnapshot { get; set; }
    /// <summary>
    /// A plain string, not the structured FoxError that the crawl result uses.
    /// </summary>
    [JsonPropertyName("error")] public string? Error { get; set; }
}
