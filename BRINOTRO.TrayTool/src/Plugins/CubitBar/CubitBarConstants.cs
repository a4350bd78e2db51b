/*
 * Holds the plugin's fixed settings: service addresses, hotkey identity, cache lifetimes,
 * timeouts, window size bounds and the on-disk layout. The data root is worked out on first read,
 * and every path property is joined onto it, so all plugin files sit under one per-user folder
 * named after PluginId.
 */
namespace BRINOTRO.TrayTool.Plugins.CubitBar;

using BRINOTRO.TrayTool.Plugins;

internal static class CubitBarConstants
{
    public const string PluginVersion     = "1.0.0";
    public const string PluginId          = "cubit-bar";


    /// <summary>
    /// Every address below except Game3pLiveUrl and AboutBlankUrl is this base plus a path, so
    /// changing it moves all of them together.
    /// </summary>
    public const string MelbenoBase             = "https://cubit-portal.example";
    public const string XmpLibraryApiUrl      = MelbenoBase + "/api/play/library";
    public const string XmpGameApiBase        = MelbenoBase + "/api/play/games";
    public const string XtvWallApiUrl         = MelbenoBase + "/api/xtv/wall";
    public const string XtvSignalApiUrl       = MelbenoBase + "/api/xtv/signal";
    public const string MelbenoGscpBase         = MelbenoBase + "/api/gscp";
    public const int    GscpSseTimeoutMs      = 10_000;
    public const int    GscpReconnectBaseMs   = 1_000;
    public const string XmpPlayPageUrl        = MelbenoBase + "/play";
    public const string XtvPageUrl            = MelbenoBase + "/xtv";
    public const string Game3pLiveUrl         = "https://game-live.example/live";
    public const string AboutBlankUrl         = "about:blank";
    public const string BridgeJsUrl           = MelbenoBase + "/xmplay/bridge.js";

    public const int    HotkeyId              = 0x1010;
    public const string HotkeyStr             = "Ctrl+Alt+G";
    public const string HotkeyName            = "CubitBarToggle";

    /// <summary>
    /// Cache lifetimes and timeouts carry their unit in the name (hours, minutes or milliseconds),
    /// so 8000 here means eight seconds.
    /// </summary>
    public const int LibraryCacheTtlHours     = 24;
    public const int XtvWallCacheTtlHours     = 6;
    public const int SchemaCacheTtlMinutes    = 60;
    public const int ApiTimeoutMs             = 8000;
    public const int DownloadTimeoutMs        = 15_000;

    /// <summary>
    /// Sizes are doubles, and each default sits above its minimum: 1024 over 800 and 700 over 560.
    /// </summary>
    public const double DefaultWidth          = 1024;
    public const double DefaultHeight         = 700;
    public const double MinWidth              = 800;
    public const double MinHeight             = 560;



    /// <summary>
    /// Empty means not yet computed; the getter fills it on first use.
    /// </summary>
    private static string _pluginDataRoot = string.Empty;

    public static string PluginDataRoot
    {
        get
        {
            if (!string.IsNullOrEmpty(_pluginDataRoot)) return _pluginDataRoot;
            // The value depends only on the user's ApplicationData folder, so computing it more
            // than once gives the same string, ending in BRINOTRO\TrayTool\PluginData\cubit-bar.
            _pluginDataRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BRINOTRO", "TrayTool", "PluginData", PluginId);
            return _pluginDataRoot;
        }
    }

    /// <summary>
    /// These paths are rebuilt on each read rather than stored, and none of them creates the folder
    /// or file it names.
    /// </summary>
    public static string DatabasePath    => Path.Combine(PluginDataRoot, "cubit.db");
    public static string SettingsPath    => Path.Combine(PluginDataRoot, "settings.json");
    public static string PresetsDir      => Path.Combine(PluginDataRoot, "presets");
    public static string SkinsDir        => Path.Combine(PluginDataRoot, "skins");
    public static string CacheDir        => Path.Combine(PluginDataRoot, "cache");
    public static string SchemaCacheDir  => Path.Combine(PluginDataRoot, "cache", "schema");
    public static string BridgeJsCachePath => Path.Combine(PluginDataRoot, "cache", "bridge.js");
    public static string SnapshotPath    => Path.Combine(PluginDataRoot, "standalone-snapshot.json");
    public static string WebView2DataDir => Path.Combine(PluginDataRoot, "wv2");

    /// <summary>
    /// Entries are bare host names with no scheme, port or path.
    /// </summary>
    public static readonly string[] AllowedDomains =
    [
        "cubit-portal.example",
        "bilibili.com",
        "b23.tv",
        "game-live.example",
        "localhost",
    ];
}
