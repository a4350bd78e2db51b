using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Plugins.CubitBar.Models;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Services;

/// <summary>
/// CubitPresetFile 是 .cubitpreset 文件的 JSON 根节点。
/// 包含格式版本、游戏标识和预设列表三个核心元数据，用于导入时的版本管理和兼容性校验。
/// 导出文件格式：带缩进的 JSON（便于用户查看和版本控制）。
/// </summary>
internal sealed class CubitPresetFile
{
    /// <summary>文件格式版本号，如 "1.0"。导入时校验以确保兼容性。</summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.0";

    /// <summary>导出来源游戏的标识符。导入时用于校验是否与当前游戏匹配。</summary>
    [JsonPropertyName("gameId")]
    public string GameId { get; set; } = string.Empty;

    /// <summary>导出来源游戏的名称。仅作展示用途，不用于校验逻辑。</summary>
    [JsonPropertyName("gameName")]
    public string GameName { get; set; } = string.Empty;

    /// <summary>导出时间戳。记录导出操作发生的时刻，便于追溯。</summary>
    [JsonPropertyName("exportedAt")]
    public DateTime ExportedAt { get; set; } = DateTime.Now;

    /// <summary>待导出的预设列表。</summary>
    [JsonPropertyName("presets")]
    public List<XmpPreset> Presets { get; set; } = [];
}
