namespace BRINOTRO.TrayTool.Plugins.CubitBar.Services;

/// <summary>
/// GSCP SSE channel 事件中的频道信息
/// </summary>
public sealed class GscpChannel
{
    /// <summary>频道ID</summary>
    public string ChannelId { get; set; } = string.Empty;

    /// <summary>来源类型</summary>
    public string SourceType { get; set; } = string.Empty;

    /// <summary>游戏类型</summary>
    public string GameType { get; set; } = string.Empty;

    /// <summary>标题</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>状态</summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>观看人数</summary>
    public int ViewerCount { get; set; }

    /// <summary>开启时间戳</summary>
    public long OpenedAt { get; set; }

    /// <summary>最后一帧时间戳</summary>
    public long LastFrameAt { get; set; }
}
