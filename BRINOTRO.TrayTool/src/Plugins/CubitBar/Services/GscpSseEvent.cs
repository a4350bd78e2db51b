namespace BRINOTRO.TrayTool.Plugins.CubitBar.Services;

/// <summary>
/// GSCP SSE 事件容器 — 合并 channel / frame 数据
/// </summary>
public sealed class GscpSseEvent
{
    /// <summary>
    /// Channel and Frame are both nullable and may be unset; check for null before use.
    /// </summary>
    public string Type { get; set; } = string.Empty;
    public GscpChannel? Channel { get; set; }
    public GscpFrame?   Frame   { get; set; }
}
