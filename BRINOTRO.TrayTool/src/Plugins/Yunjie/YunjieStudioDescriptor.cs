/*
 * Fixed metadata that the plugin host reads for the plugin, exposed as one shared instance behind
 * a private constructor. It includes the Id, display texts, version, icon, hotkey text, data
 * folder and search tags.
 */
using System.Collections.Generic;


namespace BRINOTRO.TrayTool.Plugins.Yunjie;


/// <summary>插件描述符（IPluginDescriptor）</summary>
internal sealed class YunjieStudioDescriptor : IPluginDescriptor
{
    public static readonly YunjieStudioDescriptor Instance = new();

    private YunjieStudioDescriptor() { }

    /// <summary>
    /// YunjieStudioPlugin looks up its registry entry by this same literal, so both must change
    /// together.
    /// </summary>
    public string Id => "yunjie-studio";
    public string DisplayName => "蕴藉工坊";
    public string Description =>
        "一句话生书 · 取材编排 · 成果本地化工作台";

    public string LongDescription => """
        蕴藉工坊把 AiWma 平台的「一句话 → 结构完整书稿」生成能力软化进桌面端，并在本地建立成果落地层。

        · 受控定向浏览器 — 只能打开蕴藉及其取材模块（流萤 / 化境 / 研习），无地址栏、无自由导航，不是浏览器
        · 会话常驻 — 手机验证码登录一次，长期免登；会话独立于系统浏览器
        · 成果落地 — 云端书稿自动/手动写入本地成果库并建索引，断网亦可浏览
        · 工作流地基 — 索引即接缝，后续可推向 CLI 内核 / Unity / 笔记库

        织书排版、曲白短剧、惜墨采集为独立模块，点击时经系统浏览器打开。
        """;

    /// <summary>
    /// The activation log in YunjieStudioPlugin writes its own version text and does not read this
    /// value.
    /// </summary>
    public string Version => "1.2.0";
    public string Category => "内容";
    public string IconGlyph => "✍";
    public string IconColor => "#B8962E"; // 墨金
    public string Author => "BRINOTRO Team";
    public bool RequiresFull => false;
    /// <summary>
    /// Display text only; the binding itself is registered in YunjieStudioPlugin.RegisterHotkey
    /// with the same text.
    /// </summary>
    public string GlobalHotkey => "Ctrl+Alt+Y";
    public string DataDirectory => YunjieConstants.PluginDataRoot;
    /// <summary>
    /// A new array is returned on every read.
    /// </summary>
    public IReadOnlyList<string> Tags => new[]
    {
        "生书", "剧情", "写作", "蕴藉", "AiWma", "流萤", "化境", "内容生成",
    };
    public string OpenWindowLabel => "打开工坊";
}
