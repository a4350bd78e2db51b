/*
 * Holds the plugin settings that are serialized to JSON: nodes, active node, history and UI flags.
 * JsonPropertyName fixes the camelCase keys, and property initializers supply defaults for keys
 * missing from the stored JSON.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core.Terminal;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core;

/// <summary>
/// 插件级配置：节点列表 + 历史记录 + UI 偏好。
/// </summary>
public sealed class BrinotroTermSettings
{
    /// <summary>
    /// Defaults to 1 for new settings and for files without this key.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("nodes")]
    public List<TerminalNodeProfile> Nodes { get; set; } = new();

    /// <summary>
    /// May be null or name a removed node; the service then falls back to the first node.
    /// </summary>
    [JsonPropertyName("activeNodeId")]
    public string? ActiveNodeId { get; set; }

    /// <summary>关窗时保留会话。</summary>
    [JsonPropertyName("keepSessionOnClose")]
    public bool KeepSessionOnClose { get; set; }

    /// <summary>
    /// The default cap of 200 is not applied in this class.
    /// </summary>
    [JsonPropertyName("historyLimit")]
    public int HistoryLimit { get; set; } = 200;

    [JsonPropertyName("history")]
    public List<TerminalHistoryEntry> History { get; set; } = new();

    /// <summary>上次导出 / 报告保存目录。</summary>
    [JsonPropertyName("lastExportDirectory")]
    public string? LastExportDirectory { get; set; }

    /// <summary>
    /// 是否显示「开始使用」引导（内容区顶部引导条）。
    /// </summary>
    [JsonPropertyName("showStarter")]
    public bool ShowStarter { get; set; } = true;
}

/// <summary>历史记录条目（命令 + 输出概要 + 退出码）。</summary>
public sealed class TerminalHistoryEntry
{
    [JsonPropertyName("at")]
    public DateTimeOffset At { get; set; } = DateTimeOffset.Now;

    [JsonPropertyName("nodeId")]
    public string NodeId { get; set; } = "";

    [JsonPropertyName("nodeName")]
    public string NodeName { get; set; } = "";

    [JsonPropertyName("command")]
    public string Command { get; set; } = "";

    [JsonPropertyName("output")]
    public string Output { get; set; } = "";

    [JsonPropertyName("exitCode")]
    public int ExitCode { get; set; }

    /// <summary>
    /// Taken from the run's TimeSpan, so fractional milliseconds are kept.
    /// </summary>
    [JsonPropertyName("durationMs")]
    public double DurationMs { get; set; }
}
