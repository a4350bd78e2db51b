/*
 * Supplies fixed metadata for the tray plugin through one shared instance: identifier, display
 * text, version, category, icon, author, hotkey, tags and the data folder. Every property returns
 * a constant except DataDirectory, which reads ZalladorConstants.PluginDataRoot.
 */
namespace BRINOTRO.TrayTool.Plugins.Zallador;

internal sealed class ZalladorAtlasDescriptor : IPluginDescriptor
{
    public static readonly ZalladorAtlasDescriptor Instance = new();

    /// <summary>
    /// The private constructor leaves Instance as the only object of this type.
    /// </summary>
    private ZalladorAtlasDescriptor() { }

    public string Id => "zallador-atlas";

    public string DisplayName => "寰舆台";

    public string Description => "地球漫游 · 经纬故事 · 夜航播放";

    /// <summary>
    /// This is a raw string literal, so the indentation of the closing quotes is removed from every
    /// line of the text.
    /// </summary>
    public string LongDescription => """
        寰舆台把 ZallaDor 的「经纬度 → 睡前故事」能力软化进桌面端，并在本地建立故事落地层与坐标索引。

        · 受控定向浏览器 — 只能打开睡前故事及其漫游 / 播放 / 取材区段，无地址栏、无自由导航，不是浏览器
        · 会话常驻 — 手机验证码登录一次，长期免登；会话独立于系统浏览器
        · 故事落地 — 正文与音频写入本地库并建空间索引，断网亦可重听
        · 经纬查询 — 「离这个坐标最近的故事」在本地即时命中
        · CLI 接入 — 播放器控制与经纬度查询纳入统一命令面，语音亦可触发
        · 工作流地基 — 索引即接缝，后续可推向 CLI 内核 / Unity / 蕴藉工坊

        法务、新闻、订阅支付为站外流程，点击时经系统浏览器打开。
        """;

    public string Version => "1.0.0";

    public string Category => "内容";

    public string IconGlyph => "◈";

    public string IconColor => "#5FB8C7";

    public string Author => "BRINOTRO Team";

    public bool RequiresFull => false;

    public string GlobalHotkey => "Ctrl+Alt+O";

    public string DataDirectory => ZalladorConstants.PluginDataRoot;

    /// <summary>
    /// Each read of Tags builds a new array, so a caller that changes the returned array changes
    /// only its own copy.
    /// </summary>
    public IReadOnlyList<string> Tags => new[]
    {
        "地理", "故事", "睡前", "播放器", "ZallaDor", "经纬度", "地球", "内容生成",
    };

    public string OpenWindowLabel => "打开寰舆台";
}
