/*
 * Describes one locally installed model file and the display text derived from it, plus a scan
 * result that collects models, a skipped count and warnings. Availability is re-checked against
 * the file system on every read rather than stored at scan time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace BRINOTRO.LocMind.Core;

public sealed class InstalledModel
{
    public string Id { get; set; } = "";
    public string Path { get; set; } = "";
    public string FileName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Quant { get; set; } = "GGUF";
    public double ParamsB { get; set; }
    public int ContextLength { get; set; } = 4096;
    public int BlockCount { get; set; } = 32;
    public string Architecture { get; set; } = "";
    public bool IsExternal { get; set; }
    public string Root { get; set; } = "library";
    public string? SourceRepo { get; set; }
    public string? License { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public bool IsMultiPart { get; set; }
    /// <summary>
    /// Defaults to local time at construction, while ModifiedUtc is kept in UTC.
    /// </summary>
    public DateTime ScannedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Calls File.Exists on each access, so a file deleted after scanning shows as missing without
    /// a rescan.
    /// </summary>
    public bool IsAvailable => !string.IsNullOrEmpty(Path) && File.Exists(Path);
    /// <summary>
    /// A multi-part model can never be started, even when its path exists.
    /// </summary>
    public bool CanStart => IsAvailable && !IsMultiPart;
    public string DisplaySize => ModelMetrics.FormatBytes(SizeBytes);
    public string DisplayParams => ParamsB > 0 ? $"{ParamsB:0.#}B" : "未知";
    /// <summary>
    /// Values of 32768 and above are capped at "32K"; otherwise integer division by 1024 with a
    /// floor of 1, so 8192 gives "8K", 500 gives "1K" and 65536 gives "32K".
    /// </summary>
    public string DisplayContext => ContextLength >= 32768 ? "32K" : $"{Math.Max(1, ContextLength / 1024)}K";
    /// <summary>
    /// An external directory takes precedence over SourceRepo, which is shown only for non-external
    /// models.
    /// </summary>
    public string SourceText => IsExternal ? "外部目录" : (string.IsNullOrWhiteSpace(SourceRepo) ? "本地导入" : SourceRepo!);
    public string AvailabilityText => !IsAvailable ? "文件缺失" : IsMultiPart ? "分片模型（暂不支持启动）" : "可用";
    public string AvailabilityColor => IsAvailable && !IsMultiPart ? "#3DD68C" : "#E05252";
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
}

public sealed class ModelScanResult
{
    public List<InstalledModel> Models { get; set; } = new();
    public int Skipped { get; set; }
    public List<string> Warnings { get; init; } = new();
}
