using System.Windows;
using System.Windows.Media;

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// 备忘/聊窗好友行的展示数据 — 解耦 WithIM.MemoFriend 与 UI。
/// 频道类型决定图标/色；UUID 形如 "&lt;channel&gt;:&lt;account&gt;"。
/// 未来不同频道（Telegram / WhatsApp / QQ...）只需在此新增 ChannelBrush 分支，
/// 不必回改每个 UI 调用方。
/// </summary>
internal sealed class SessionViewModel
{
    /// <summary>整行唯一键，用于 FriendsPickerPanel.TargetOf 做单一路径跳转（点击 == 打开）</summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>channel 类型："telegram"/"discord"/...；</summary>
    public string ChannelType { get; init; } = string.Empty;
    /// <summary>
    /// Set independently of Key, ChannelType and DisplayName; nothing here derives one from
    /// another.
    /// </summary>
    public string AccountId   { get; init; } = string.Empty;

    /// <summary>左大标题（显示名/已固定/备忘本）</summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>右小注（已分配 N）；空字符串则 UI 隐藏</summary>
    public string SubLabel    { get; init; } = string.Empty;

    /// <summary>
    /// 在线状态圆点：true=open，false=has-subs 但 Gateway 不在线（按 UX 规范灰化），
    /// null=未分配任何订阅（不画圆点）
    /// </summary>
    public System.Windows.Media.Brush DotColor { get; init; } = Brushes.Gray;

    // ── 聊窗会话行（ConversationPickerPanel）专用字段 ──

    /// <summary>true = 本会话正在 OC 流式输出（进度条走 GreenPulse）</summary>
    public bool IsStreaming { get; init; }

    /// <summary>true = 频道底座直通节点（红点+可订阅），false = 节点内置 IM</summary>
    public bool IsChannelOnly { get; init; }

    /// <summary>true = 已连接</summary>
    public bool IsConnected { get; init; }

    /// <summary>连接状态圆点颜色 — 生成中优先级高于连接状态</summary>
    public Brush ConnStatusColor =>
        IsStreaming ? MakeBrush("#4DDB6F") :
        IsConnected ? MakeBrush("#2D8040") :
                      MakeBrush("#1A2E3A");

    /// <summary>连接状态 ToolTip</summary>
    public string ConnStatusTip =>
        IsStreaming ? "生成中" :
        IsConnected ? "已连接" :
                      "未连接";

    /// <summary>红池来源角标 Visibility</summary>
    public Visibility SourceBadgeVisibility =>
        IsChannelOnly ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>红池来源角标文字</summary>
    public string SourceTag => IsChannelOnly ? "账户" : string.Empty;

    /// <summary>频道类型图标色</summary>
    public static Brush ChannelBrush(string channelType) => channelType.ToLowerInvariant() switch
    {
        "telegram"  => MakeBrush("#2CA5E0"),
        "discord"   => MakeBrush("#7289DA"),
        "whatsapp"  => MakeBrush("#25D366"),
        "signal"    => MakeBrush("#3A76F0"),
        "dingtalk"  => MakeBrush("#1677FF"),
        "wecom"     => MakeBrush("#07C160"),
        "feishu"    => MakeBrush("#3370FF"),
        "line"      => MakeBrush("#06C755"),
        "qqbot"     => MakeBrush("#12B7F5"),
        "matrix"    => MakeBrush("#0DBD8B"),
        "googlechat"=> MakeBrush("#4285F4"),
        "mattermost"=> MakeBrush("#2D6CA0"),
        "imessage"  => MakeBrush("#55AAFF"),
        _           => MakeBrush("#4A7090"),
    };

    /// <summary>
    /// Creates a new brush on every call, including on every read of ConnStatusColor. The hex value
    /// must be parseable by ColorConverter or the call throws.
    /// </summary>
    private static SolidColorBrush MakeBrush(string hex)
        => new((Color)ColorConverter.ConvertFromString(hex));
}
