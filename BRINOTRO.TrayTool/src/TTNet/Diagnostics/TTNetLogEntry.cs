namespace BRINOTRO.TrayTool.TTNet.Diagnostics;

/// <summary>A single structured log line from the TTNet subsystem.</summary>
public sealed class TTNetLogEntry
{
    public DateTime      Time    { get; init; }
    public TTNetLogLevel Level   { get; init; }
    public TTNetTag      Tag     { get; init; }
    public string        Message { get; init; } = "";
    /// <summary>Pre-formatted single-line string for file/display output.</summary>
    public string        Line    { get; init; } = "";
}
