using System;

namespace BRINOTRO.TrayTool.Plugins;

/// <summary>
/// 插件快速操作按钮：插件实例可声明 0–N 个按钮，灵弦面板在插件 Active 卡片上渲染。
/// <para>Label：按钮显示文字（如「重扫」「分类档案」「扩写选中」）</para>
/// <para>Icon：按钮图标字符（UTF-8 emoji / Unicode 符号，如 "🔄" / "📂" / "✏"）</para>
/// <para>Execute：点击时执行的操作</para>
/// </summary>
public sealed record PluginQuickAction(string Label, string Icon, Action Execute, Func<bool>? IsEnabled = null)
{
    /// <summary>按钮是否可用（默认 true）。IsEnabled 为 null 时视为始终可用。</summary>
    public bool GetIsEnabled() => IsEnabled?.Invoke() ?? true;
}
