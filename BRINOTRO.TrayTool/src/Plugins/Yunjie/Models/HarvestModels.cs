/*
 * Describes the harvest ledger as JSON: a HarvestIndex holds one HarvestRecord per book, and each
 * record folds its MD, TXT and JSON copies into Files. The size totals and the format summary are
 * computed on each read and kept out of the JSON.
 */
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Plugins.Yunjie.Models;

/// <summary>索引中一本书的收编记录 —— 一本书对应一行，格式差异折叠进 Files 列表，而非分成多行。</summary>
internal sealed class HarvestRecord
{
    [JsonPropertyName("bookId")]
    public string BookId { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    /// <summary>门类 GENRE_BURNING…GENRE_OTHER —— 云界自己的点题, 直接沿用</summary>
    [JsonPropertyName("genre")]
    public string Genre { get; set; }

    /// <summary>署名</summary>
    [JsonPropertyName("byline")]
    public string Byline { get; set; }

    /// <summary>全书字数 —— 整数, 不是 WebUI 预排的 1.5 万 / 21.0 万</summary>
    [JsonPropertyName("wordCount")]
    public int WordCount { get; set; }

    /// <summary>第一次收编它的板块 Id</summary>
    [JsonPropertyName("sourceSectionId")]
    public string SourceSectionId { get; set; }

    /// <summary>取得通道</summary>
    [JsonPropertyName("channel")]
    public HarvestChannel Channel { get; set; }

    [JsonPropertyName("firstHarvestedAt")]
    public DateTimeOffset FirstHarvestedAt { get; set; }

    [JsonPropertyName("lastHarvestedAt")]
    public DateTimeOffset LastHarvestedAt { get; set; }

    /// <summary>这本书收编下来的全部副本 —— MD / TXT / JSON</summary>
    [JsonPropertyName("files")]
    public List<HarvestFile> Files { get; set; } = new();

    /// <summary>
    /// Sums SizeBytes over Files on every read; an empty list gives 0.
    /// </summary>
    [JsonIgnore]
    public long TotalBytes => Files.Sum(f => f.SizeBytes);

    /// <summary>"md txt json" —— 一行字说清它手里有哪几种格式的副本</summary>
    [JsonIgnore]
    public string FormatSummary => string.Join(' ', Files.Select(f => f.Format switch
    {
        HarvestFormat.Markdown  => "md",
        HarvestFormat.PlainText => "txt",
        HarvestFormat.Json      => "json",
        _ => "?",
    }).Distinct());
}

/// <summary>收编账本的顶层</summary>
internal sealed class HarvestIndex
{
    /// <summary>账本格式版本</summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.0";

    /// <summary>
    /// Starts as the UTC time the object is built; a loaded ledger keeps the stored value when the
    /// JSON has one.
    /// </summary>
    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>每本书一条 —— 不是每个副本一条</summary>
    [JsonPropertyName("records")]
    public List<HarvestRecord> Records { get; set; } = new();

    /// <summary>
    /// Adds up each record's own file total, so the ledger size is the sum of SizeBytes over every
    /// file of every record.
    /// </summary>
    [JsonIgnore]
    public long TotalBytes => Records.Sum(r => r.TotalBytes);
}
