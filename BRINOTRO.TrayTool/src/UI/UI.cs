/*
 * Three view models carry display data for WPF bindings: a tab for one connected instance, a row
 * in the hub's session list, and a row for a channel-bridge rule. Their data properties are
 * init-only, so a changed state means building a new object. DotFill and StatusTip are worked out
 * from Status on each read, and ChannelBrush maps a channel name to a brush by exact,
 * case-sensitive match.
 */
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// 多 OpenClaw 标签栏的一项 VM；
/// 显示为带状态点 + 文字名的小胶囊。
/// </summary>
internal sealed class InstanceTabVm
{
    /// <summary>
    /// String properties default to an empty string, so bindings get text rather than null when an
    /// initializer leaves them out.
    /// </summary>
    public string InstanceId { get; init; } = "";
    public string Label { get; init; } = "";
    public BRINOTRO.TrayTool.SpryClaw.MultiOc.OcConnectionStatus Status { get; init; }
    public bool IsPrimary { get; init; }

    /// <summary>状态点的填充色（已连接为绿，其余为灰）。</summary>
    public Brush DotFill
    {
        get
        {
            // A new brush is created on every read. Connecting and Error share the fallback colour
            // with the disconnected state.
            return Status switch
            {
                BRINOTRO.TrayTool.SpryClaw.MultiOc.OcConnectionStatus.Connected => new SolidColorBrush(Color.FromRgb(92, 230, 146)),
                _                                                             => new SolidColorBrush(Color.FromRgb(64, 64, 96)),
            };
        }
    }

    /// <summary>
    /// Connecting and Error get their own text here even though DotFill draws them alike; any other
    /// value shows 未连接.
    /// </summary>
    public string StatusTip => Status switch
    {
        BRINOTRO.TrayTool.SpryClaw.MultiOc.OcConnectionStatus.Connected  => "已连接",
        BRINOTRO.TrayTool.SpryClaw.MultiOc.OcConnectionStatus.Connecting => "连接中…",
        BRINOTRO.TrayTool.SpryClaw.MultiOc.OcConnectionStatus.Error      => "连接错误",
        _ => "未连接",
    };
}

/// <summary>
/// Hub 的会话列表 VM：列出各 OC 实例上的会话。
/// 状态点按 channelType 着色（7 色系）。
/// </summary>
internal sealed class HubSessionVm
{
    /// <summary>状态点颜色按七色系 + 兜底灰。</summary>
    public static Brush ChannelBrush(string ct) => ct switch
    {
        "telegram" => new SolidColorBrush(Color.FromRgb(0x2c, 0xa5, 0xe0)),
        "discord" => new SolidColorBrush(Color.FromRgb(0x72, 0x89, 0xda)),
        "whatsapp" => new SolidColorBrush(Color.FromRgb(0x25, 0xd3, 0x66)),
        "slack" => new SolidColorBrush(Color.FromRgb(0x4a, 0x15, 0x4b)),
        "wechat" => new SolidColorBrush(Color.FromRgb(0x09, 0xbb, 0x07)),
        "email" => new SolidColorBrush(Color.FromRgb(0xe0, 0x78, 0x30)),
        "direct" => new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0xc0)),
        _ => new SolidColorBrush(Color.FromRgb(0x60, 0x60, 0x80)),
    };

    public string InstanceId { get; init; } = "";
    public string SessionKey { get; init; } = "";
    public string ChannelType { get; init; } = "";
    public string AccountId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string SubLabel { get; init; } = "";
    /// <summary>
    /// Gray is used when DotColor is not set, which differs from ChannelBrush's own fallback
    /// colour.
    /// </summary>
    public Brush DotColor { get; init; } = Brushes.Gray;
    public bool IsStreaming { get; init; }
    /// <summary>仅渠道接入的会话。</summary>
    public bool IsChannelOnly { get; init; }
    public bool IsConnected { get; init; }
}

/// <summary>
/// SpryClaw 页「渠道桥接」规则行：A/B 两个 session 的镜像规则。
/// </summary>
internal sealed class BridgeRuleVm
{
    public string RuleId { get; init; } = "";
    public string Label { get; init; } = "";
    public bool IsEnabled { get; init; }
    /// <summary>A→B / A↔B。</summary>
    public string Direction { get; init; } = "";
    /// <summary>
    /// Relayed and Errors are fixed when the object is built; nothing here counts them up.
    /// </summary>
    public int Relayed { get; init; }
    public int Errors { get; init; }
}
