using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// sherpa-onnx 模型下载进度。
/// </summary>
public sealed class ModelDownloadProgress
{
    /// <summary>已下载字节数。</summary>
    public long BytesReceived { get; init; }

    /// <summary>总字节数（-1=未知，ContentLength 为空时）。</summary>
    public long TotalBytes { get; init; }

    /// <summary>进度百分比 0~100（TotalBytes &lt;= 0 时为 -1）。</summary>
    public double ProgressPct => TotalBytes > 0 ? (BytesReceived * 100.0 / TotalBytes) : -1;

    /// <summary>当前速度（字节/秒）。</summary>
    public double SpeedBytesPerSec { get; init; }

    /// <summary>预估剩余时间（秒），TotalBytes &lt;= 0 或速度为 0 时为 -1。</summary>
    public double EtaSeconds =>
        SpeedBytesPerSec > 0 && TotalBytes > 0
            ? (TotalBytes - BytesReceived) / SpeedBytesPerSec
            : -1;

    /// <summary>是否下载完成。</summary>
    public bool IsComplete { get; init; }

    /// <summary>当前语言标识。</summary>
    public string Language { get; init; } = string.Empty;

    /// <summary>当前正在下载的模型文件名（tokens.txt / model.int8.onnx）。</summary>
    public string FileName { get; init; } = string.Empty;
}

/// <summary>
/// 每种语言下载模型后的信息快照（用于 UI 层显示已安装模型状态）。
/// </summary>
public sealed class ModelLanguageInfo
{
    /// <summary>语言标识（zh-CN / en-US）。</summary>
    public string Language { get; init; } = string.Empty;

    /// <summary>UI 显示用的语言名称。</summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>模型目录是否存在且包含有效数据。</summary>
    public bool IsInstalled { get; init; }

    /// <summary>已安装模型大小（字节），未安装时为 0。</summary>
    public long InstalledSizeBytes { get; init; }

    /// <summary>已安装的模型版本号串。</summary>
    public string InstalledVersion { get; init; } = string.Empty;

    /// <summary>该语言模型的本地路径（未安装时为空）。</summary>
    public string ModelDir { get; init; } = string.Empty;

    /// <summary>预估下载大小（固定值）。</summary>
    public long EstimatedDownloadBytes { get; init; }
}
