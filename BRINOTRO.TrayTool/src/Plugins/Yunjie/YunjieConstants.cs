/*
 * Constants for the yunjie-studio plugin: service origins, API path templates, the session cookie
 * name, local data paths, size and time limits, window dimensions and the hotkey. Every data path
 * is built from PluginDataRoot, which is computed on first read under the user's roaming
 * application-data folder and cached.
 */
using System.IO;
using System.Linq;

namespace BRINOTRO.TrayTool.Plugins.Yunjie;

/// <summary>蕴藉工坊插件常量（路径、URL、热键、限额）。</summary>
internal static class YunjieConstants
{
    public const string PluginId = "yunjie-studio";
    public const string PluginVersion = "1.2.0";
    public const string DisplayName = "蕴藉工坊";

    public const string YunjieOrigin = "https://yunjie.studio-portal.example";
    public const string LumiOrigin = "https://lumi.studio-portal.example";
    public const string HuajingOrigin = "https://hua.studio-portal.example";
    public const string AccountOrigin = "https://account.studio-portal.example";

    // 知书·墨映
    public const string ZhishuOrigin = "https://zhishu.studio-portal.example";

    // Qubai Stage 子域
    public const string QubaiOrigin = "https://qubai.studio-portal.example";

    // 曦墨文案 Stage 子域
    public const string XimoOrigin = "https://ximo.studio-portal.example";

    // 知识库 Stage 子域
    public const string KnowledgeOrigin = "https://knowledge.studio-portal.example";

    // 会员中心 Stage 子域
    public const string MemberOrigin = "https://member.studio-portal.example";

    public const string ApiBooks = "/internal/yunjie/books";
    /// <summary>
    /// Format placeholders: {0} takes the book id and {1} takes the export format.
    /// </summary>
    public const string ApiBookExport = "/internal/yunjie/books/{0}/export?format={1}";
    public const string ApiMe = "/internal/yunjie/me";

    public const string SessionCookieName = "yj_sid";

    public const string AboutBlankUrl = "about:blank";

    /// <summary>
    /// An empty string means the root has not been computed yet.
    /// </summary>
    private static string _pluginDataRoot = string.Empty;

    /// <summary>插件数据根目录（惰性计算）。</summary>
    public static string PluginDataRoot
    {
        get
        {
            // The cache is not locked; two threads reading it first at the same time both compute
            // and store the same string.
            if (!string.IsNullOrEmpty(_pluginDataRoot)) return _pluginDataRoot;
            // This gives ApplicationData\BRINOTRO\TrayTool\PluginData\yunjie-studio.
            _pluginDataRoot = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "BRINOTRO", "TrayTool", "PluginData", PluginId);
            return _pluginDataRoot;
        }
    }

    /// <summary>
    /// These paths are combined again on every read, but always from the cached root.
    /// </summary>
    public static string SettingsPath => System.IO.Path.Combine(PluginDataRoot, "settings.json");
    public static string EndpointsPath => System.IO.Path.Combine(PluginDataRoot, "endpoints.json");
    public static string HarvestDir => System.IO.Path.Combine(PluginDataRoot, "harvest");
    public static string HarvestBooksDir => System.IO.Path.Combine(HarvestDir, "books");
    /// <summary>
    /// index.json sits directly in the harvest folder, next to the books subfolder.
    /// </summary>
    public static string HarvestIndexPath => System.IO.Path.Combine(HarvestDir, "index.json");
    public static string CacheDir => System.IO.Path.Combine(PluginDataRoot, "cache");
    public static string WebView2DataDir => System.IO.Path.Combine(PluginDataRoot, "wv2");

    public static readonly string[] AllowedHarvestExtensions = { ".md", ".txt", ".json", ".docx", ".epub", ".pdf" };

    public static readonly string[] VolatileHosts = { "qubai.studio-portal.example" };

    /// <summary>
    /// The test ignores case and matches the listed host itself or any subdomain of it. Prepending
    /// "." means a host that only ends in the same letters, without a dot boundary, does not match.
    /// Null or empty returns false.
    /// </summary>
    public static bool IsVolatileHost(string host) =>
        !string.IsNullOrEmpty(host) && VolatileHosts.Any(h =>
            host.Equals(h, System.StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("." + h, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes.
    /// </summary>
    public const long MaxHarvestFileBytes = 64L * 1024 * 1024;

    /// <summary>
    /// 2 × 1024³ = 2,147,483,648 bytes, one more than int.MaxValue; the L suffix makes the
    /// multiplication run in long, so it does not overflow.
    /// </summary>
    public const long DefaultLibraryQuotaBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// 60,000 ms is 60 seconds.
    /// </summary>
    public const int HarvestTimeoutMs = 60_000;

    public const int MaxBookIdLength = 64;
    public const int MaxFileNameLength = 120;

    /// <summary>
    /// The minimum sizes at 577–578 stay below these defaults, so the default window can be shrunk.
    /// </summary>
    public const double DefaultWidth = 1760;
    public const double DefaultHeight = 1180;
    public const double MinWidth = 1180;
    public const double MinHeight = 760;

    public const double SectionRailWidth = 188;

    public const double HarvestPanelWidth = 320;

    /// <summary>
    /// 5,000 ms is 5 seconds.
    /// </summary>
    public const int SessionProbeTimeoutMs = 5000;

    public const int HotkeyId = 0x1001;
    public const string HotkeyStr = "Ctrl+Alt+Y";
    public const string HotkeyName = "YunjieStudioToggle";
}
