namespace BRINOTRO.TrayTool.Plugins.Zallador;

/// <summary>诊断日志的分类标签。</summary>
internal enum ZalladorTag { Core, Config, Auth, Net, Guard, WebView, Harvest, Geo, Player, Ui, Cli, SelfTest }

/// <summary>诊断级别；Warn 与 Warning 是同一级。</summary>
internal enum ZalladorSeverity { Debug = 0, Info = 1, Warning = 2, Warn = Warning, Error = 3 }

/// <summary>一条诊断事件（环形缓冲 + JSONL 落地）。</summary>
internal sealed class ZalladorDiagEvent
{
    /// <summary>
    /// Milliseconds since the Unix epoch, which is how LocalTime reads it.
    /// </summary>
    public long TimestampMs { get; set; }
    public string Tag { get; set; } = "";
    public string Severity { get; set; } = "D";
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public string? CorrelationId { get; set; }
    public IReadOnlyDictionary<string, object>? Fields { get; set; }
    public long DurationMs { get; set; }
    /// <summary>
    /// Converted with the machine's current time zone each time it is read.
    /// </summary>
    public DateTime LocalTime => DateTimeOffset.FromUnixTimeMilliseconds(TimestampMs).LocalDateTime;
}
