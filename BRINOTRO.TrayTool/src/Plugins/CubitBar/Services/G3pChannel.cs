namespace BRINOTRO.TrayTool.Plugins.CubitBar.Services;

/// <summary>
/// G3p 频道信息
/// </summary>
public sealed class G3pChannel
{
    /// <summary>频道/直播ID</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>标题</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>描述</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>封面图URL</summary>
    public string ThumbnailUrl { get; set; } = string.Empty;

    /// <summary>观看人数</summary>
    public int ViewerCount { get; set; }

    /// <summary>是否正在直播</summary>
    public bool IsLive { get; set; }

    /// <summary>游戏ID</summary>
    public string? XmpGameId { get; set; }
}
