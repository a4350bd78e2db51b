using BRINOTRO.TrayTool.Bridge.Chat.Detectors;

namespace BRINOTRO.TrayTool.Bridge.Chat;

/// <summary>平台配置解析与进程名 → 平台映射</summary>
public static class SupportedPlatformsHelper
{
    /// <summary>
    /// Names are comma-separated and matched case-insensitively. Unknown entries are skipped, so
    /// "WeChat, qq, Foo" gives WeChat | QQ. Blank input gives None.
    /// </summary>
    public static SupportedPlatforms FromConfig(string? config)
    {
        if (string.IsNullOrWhiteSpace(config)) return SupportedPlatforms.None;
        var flags = SupportedPlatforms.None;
        foreach (var item in config.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (Enum.TryParse<SupportedPlatforms>(item.Trim(), true, out var p))
                flags |= p;
        }
        return flags;
    }

    /// <summary>进程名 → 平台映射表（静态，O(1) 查询）</summary>
    public static readonly IReadOnlyDictionary<string, SupportedPlatforms> ProcessNameMap =
        new Dictionary<string, SupportedPlatforms>(StringComparer.OrdinalIgnoreCase)
        {
            { "WeChat", SupportedPlatforms.WeChat },
            { "QQ", SupportedPlatforms.QQ },
            { "Telegram", SupportedPlatforms.Telegram },
            { "Discord", SupportedPlatforms.Discord },
            { "WXWork", SupportedPlatforms.EnterpriseWeChat },
            { "WINWORD", SupportedPlatforms.OfficeDoc },
            { "EXCEL", SupportedPlatforms.OfficeDoc },
        };

    /// <summary>
    /// WINWORD and EXCEL share OfficeDoc, so enabling OfficeDoc covers both. Process names not in
    /// the map are never enabled.
    /// </summary>
    public static bool IsEnabledProcess(string processName, SupportedPlatforms enabled)
    {
        if (!ProcessNameMap.TryGetValue(processName, out var platform)) return false;
        return (enabled & platform) != 0;
    }
}
