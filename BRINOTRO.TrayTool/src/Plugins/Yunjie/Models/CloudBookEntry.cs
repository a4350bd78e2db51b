using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Plugins.Yunjie.Models;

/// <summary>
/// 云界书列表里的一本书。
/// </summary>
internal sealed class CloudBookEntry
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty string so a missing JSON field does not leave Title null.
    /// </summary>
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    /// <summary>门类 GENRE_BURNING…GENRE_OTHER —— WebUI 的点题, 直接沿用, 不自己猜</summary>
    [JsonPropertyName("genre")]
    public string Genre { get; set; }

    /// <summary>云界的生命周期状态，例如 COMPLETED</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; }

    /// <summary>
    /// 全书字数 —— 取整数, 做排序和摘要。
    /// </summary>
    [JsonPropertyName("totalWordCount")]
    public int TotalWordCount { get; set; }

    /// <summary>
    /// 确认日期 —— 存在则确认, 不存在则作者没确认过。只有确认过的已完成书才可收编。
    /// </summary>
    [JsonPropertyName("confirmedAt")]
    public string ConfirmedAt { get; set; }

    /// <summary>
    /// A book counts only when Status equals COMPLETED in any letter case and ConfirmedAt is a
    /// non-empty string; null or empty ConfirmedAt means never confirmed.
    /// </summary>
    [JsonIgnore]
    public bool IsHarvestable =>
        string.Equals(Status, "COMPLETED", StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrEmpty(ConfirmedAt);
}
