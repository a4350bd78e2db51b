using System.Text.Json;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Services;

/// <summary>
/// GSCP SSE frame 事件中的帧信息
/// </summary>
public sealed class GscpFrame
{
    /// <summary>序列号</summary>
    public int Seq { get; set; }

    /// <summary>时间戳（秒）</summary>
    public double Ts { get; set; }

    /// <summary>频道ID</summary>
    public string ChannelId { get; set; } = string.Empty;

    /// <summary>帧类型</summary>
    public string FrameType { get; set; } = string.Empty;

    /// <summary>帧ID</summary>
    public int FrameId { get; set; }

    /// <summary>来源类型</summary>
    public string SourceType { get; set; } = string.Empty;

    /// <summary>游戏类型</summary>
    public string GameType { get; set; } = string.Empty;

    /// <summary>游戏状态数据</summary>
    public JsonElement State { get; set; }

    /// <summary>HUD数据</summary>
    public JsonElement Hud { get; set; }

    /// <summary>观看人数</summary>
    public int ViewerCount { get; set; }

    /// <summary>是否已结束</summary>
    public bool IsOver { get; set; }

    /// <summary>获胜方</summary>
    public string WinnerSide { get; set; } = string.Empty;
}
