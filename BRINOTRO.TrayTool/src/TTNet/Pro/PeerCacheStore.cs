/*
 * Defines the JSON layout of the saved peer cache: a format version, the cached peer entries, and
 * the UTC time of saving.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.TTNet.Pro;

/// <summary>
/// Peer 缓存持久化存储
/// </summary>
public sealed class PeerCacheStore
{
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("entries")]
    public List<PeerCacheEntry> Entries { get; set; } = new();

    /// <summary>
    /// Defaults to the moment the object is built, so a new store carries its creation time unless
    /// this is set.
    /// </summary>
    [JsonPropertyName("savedAtUtc")]
    public DateTime SavedAtUtc { get; set; } = DateTime.UtcNow;
}
