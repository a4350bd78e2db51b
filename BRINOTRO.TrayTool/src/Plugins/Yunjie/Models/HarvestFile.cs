/*
 * Describes one harvested file as a JSON manifest entry, with fixed camelCase property names: its
 * path relative to the library, its format, its size in bytes, its SHA-256 content hash and its
 * harvest time.
 */
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Plugins.Yunjie.Models
{
    /// <summary>
    /// 落地文件清单项。
    /// </summary>
    internal sealed class HarvestFile
    {
        [JsonPropertyName("relativePath")]
        public string RelativePath { get; set; } = string.Empty;

        [JsonPropertyName("format")]
        public HarvestFormat Format { get; set; }

        [JsonPropertyName("sizeBytes")]
        public long SizeBytes { get; set; }

        /// <summary>内容指纹（SHA256）。</summary>
        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = string.Empty;

        [JsonPropertyName("harvestedAt")]
        public DateTimeOffset HarvestedAt { get; set; }
    }
}
