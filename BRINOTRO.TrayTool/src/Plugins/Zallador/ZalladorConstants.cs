/*
 * Holds the plugin's fixed values: its identity, remote origins, endpoint paths and API templates,
 * local file names, size, count and time limits, geo-index parameters, window dimensions and the
 * on-disk layout. API templates carry {0} and {1} placeholders for string.Format-style
 * substitution. Every data path is derived from PluginDataRoot, which is computed from the user's
 * roaming application-data folder the first time it is read and then cached.
 */
using System.IO;

namespace BRINOTRO.TrayTool.Plugins.Zallador
{
    /// <summary>
    /// ZallaDor 寰舆台插件常量。
    /// </summary>
    internal static class ZalladorConstants
    {
        // ===== 插件身份 =====
        public const string PluginId = "zallador-atlas";

        // ===== 偏好取值（ZalladorParamSpec 的域值 / 生成预览字面） =====
        public const string ContentTypeIdMyth = "myth";
        public const string ContentTypeIdHistory = "history";
        /// <summary>题材上限：ZalladorPrefResolver 合成时 Take(5)。</summary>
        public const int MaxContentTypes = 5;
        public const string StyleLullaby = "lullaby";
        /// <summary>生成参数里 contentType 行的键名（题材只经 promptAppend 注入，不得出现在此键下）。</summary>
        public const string ContentTypeHint = "contentType";
        public const string PluginVersion = "1.0.0";
        public const string DisplayName = "寰舆台";

        // ===== 官方端点 =====

        public const string SiteOrigin = "https://zallador.com";
        /// <summary>
        /// The host part of SiteOrigin, without scheme or trailing slash.
        /// </summary>
        public const string SiteHost = "zallador.com";
        public const string LocalDevOrigin = "http://localhost:3200";

        /// <summary>
        /// Paths begin with '/', and the origins above end without one, so concatenating an origin
        /// and a path yields exactly one separator.
        /// </summary>
        public const string PathBedtime = "/bedtime_story/";
        public const string PathGlobe = "/bedtime_story/globe/";
        public const string PathSleepPlayer = "/bedtime_story/ZallaDor_SleepPlayer/";
        public const string PathGlobeFlat = "/bedtime_story/globe-flat.html";
        /// <summary>Lite 球面端点。</summary>
        public const string PathGlobeLite = "/bedtime_story/globe-lite.html";
        /// <summary>域根端点。</summary>
        public const string PathBsl1 = "/bsl1";
        /// <summary>域根端点的 html 后缀形式。</summary>
        public const string PathBsl1Html = "/bsl1.html";
        /// <summary>
        /// The entries ending in '/' name directories; the ones ending in .html name single pages.
        /// </summary>
        public const string PathAuthLogin = "/auth/login.html";
        public const string PathAuthDir = "/auth/";
        public const string PathUssDir = "/uss/";
        public const string PathLegal = "/legal/";
        public const string PathNews = "/news/";
        public const string PathPayment = "/payment/";

        /// <summary>
        /// {0} is the limit and {1} the page. For example, formatting with 20 and 1 gives
        /// "/api/pulse/v1/content/latest?limit=20&amp;page=1".
        /// </summary>
        public const string ApiPulseLatest = "/api/pulse/v1/content/latest?limit={0}&page={1}";
        public const string ApiPulseDetail = "/api/pulse/v1/content/{0}";
        public const string ApiGeoCoordinate = "/api/v1/geo/coordinates/{0}";
        /// <summary>地理编码关键词/地标搜索。</summary>
        public const string ApiGeoSearch = "/api/v1/geo/coordinates?q={0}&limit={1}";
        public const string ApiBrewList = "/api/v1/brew/list";
        public const string ApiBrewDetail = "/api/v1/brew/{0}";
        public const string ApiBrewInitiate = "/api/v1/brew/initiate";
        public const string ApiBrewStatus = "/api/v1/brew/status/{0}";
        public const string ApiVoiceSynth = "/api/v1/voice/synthesize";
        public const string ApiHealth = "/health";

        // ===== 会话播种 =====

        /// <summary>会话存储 key。</summary>
        public const string SessionStorageKey = "bslx_session";

        /// <summary>BroadcastChannel 名。</summary>
        public const string SessionChannelName = "bslx_auth_v1";

        /// <summary>播种载体 URL。</summary>
        public const string AboutBlankUrl = "about:blank";

        // ===== 本地播放 =====

        public const string LocalVirtualHost = "zallador-local.invalid";
        /// <summary>
        /// Pairs with LocalVirtualHost, which sits under the reserved .invalid top-level domain and
        /// so never resolves in public DNS.
        /// </summary>
        public const string LocalVirtualPathPrefix = "/";

        // ===== 本地库文件名 =====

        public const string FileStoryMarkdown = "story.md";
        public const string FileStoryJson = "story.json";
        public const string FileMeta = "meta.json";
        /// <summary>
        /// The stem carries no extension; a full audio file name needs one appended.
        /// </summary>
        public const string FileAudioStem = "audio";

        // ===== 热键 =====

        public const int HotkeyId = 4114;
        /// <summary>
        /// Registered through the HotkeyService together with HotkeyId and HotkeyName. It is not
        /// among the KnownOccupiedHotkeys entries below.
        /// </summary>
        public const string HotkeyStr = "Ctrl+Alt+O";
        public const string HotkeyName = "ZalladorAtlasToggle";

        /// <summary>
        /// 已被其他功能占用的热键。
        /// </summary>
        public static readonly string[] KnownOccupiedHotkeys =
        [
            "Ctrl+Alt+F", "Ctrl+Alt+M", "Ctrl+Alt+N", "Ctrl+Alt+S",
            "Ctrl+Alt+T", "Ctrl+Alt+V", "Ctrl+Alt+1", "Ctrl+Alt+2",
            "Alt+W", "Alt+S", "Alt+F", "Alt+R",
            "Ctrl+Alt+G", "Ctrl+Alt+Y"
        ];

        // ===== 守卫参数 =====

        /// <summary>单篇 HTML 大小上限。</summary>
        public const long MaxStoryBytes = 2 * 1024 * 1024;

        /// <summary>单个音频大小上限。</summary>
        public const long MaxAudioBytes = 32 * 1024 * 1024;

        /// <summary>本地库容量上限。</summary>
        public const long DefaultLibraryQuotaBytes = 4L * 1024 * 1024 * 1024; // 4 GB

        /// <summary>
        /// Measured in characters, unlike the byte limits above.
        /// </summary>
        public const int MaxTitleChars = 200;
        public const int MaxExcerptChars = 500;
        /// <summary>单篇正文字符上限。</summary>
        public const int MaxBodyChars = 200_000;
        /// <summary>从 URL 推断的 storyId 最大字符数。</summary>
        public const int MaxStoryIdLength = 64;

        /// <summary>单次 fetch 批量上限。</summary>
        public const int MaxFetchBatch = 50;

        // ===== 超时 =====

        /// <summary>会话探测超时。</summary>
        public const int SessionProbeTimeoutMs = 5000;

        /// <summary>落地采集超时。</summary>
        public const int HarvestTimeoutMs = 60000;

        /// <summary>API 调用超时。</summary>
        public const int ApiCallTimeoutMs = 15000;

        /// <summary>播放状态轮询间隔。</summary>
        public const int PlayerPollIntervalMs = 1000;

        /// <summary>页面加载超时。</summary>
        public const int NavigationTimeoutMs = 30000;

        // ===== 用户扩展上限 =====

        /// <summary>用户端点/模板上限。</summary>
        public const int MaxCustomOrigins = 16;
        public const int MaxCustomTemplates = 32;

        // ===== 空间索引 =====

        /// <summary>格尺寸（度）。</summary>
        public const double GeoCellSizeDeg = 1.0;

        /// <summary>地球平均半径 km。</summary>
        public const double EarthRadiusKm = 6371.0088;

        /// <summary>纬度 1 度 ≈ 111.32 km。</summary>
        public const double KmPerLatDegree = 111.32;

        /// <summary>附近缓冲半径默认值 km。</summary>
        public const double DefaultNearbyRadiusKm = 50;
        /// <summary>半径上限（约半个地球周长）km。</summary>
        public const double MaxNearbyRadiusKm = 20015;

        /// <summary>环半径上限。</summary>
        public const int MaxCellRing = 180;

        /// <summary>未定位桶标记。</summary>
        public const string UnlocatedCellKey = "_";

        // ===== 窗口尺寸 =====

        public const double DefaultWidth = 1440;
        public const double DefaultHeight = 940;
        /// <summary>
        /// After subtracting the section rail (168) and the story panel (288), MinWidth 1180 leaves
        /// 724 and DefaultWidth 1440 leaves 984.
        /// </summary>
        public const double MinWidth = 1180;
        public const double MinHeight = 760;
        public const double SectionRailWidth = 168;
        public const double StoryPanelWidth = 288;
        /// <summary>
        /// The title bar (40) plus the status bar (28) take 68 of the height, which leaves 692 at
        /// MinHeight 760 and 872 at DefaultHeight 940.
        /// </summary>
        public const double StatusBarHeight = 28;
        public const double TitleBarHeight = 40;

        // ===== 诊断 =====

        public const int DiagRingCapacity = 500;
        /// <summary>
        /// 8 × 1024 × 1024 = 8,388,608 bytes.
        /// </summary>
        public const long DiagLogRollBytes = 8 * 1024 * 1024; // 8 MB
        public const int MaxUrlLogLength = 160;

        // ===== 数据目录 =====

        private static string _pluginDataRoot = string.Empty;
        public static string PluginDataRoot
        {
            get
            {
                // An empty backing field means the root has not been computed yet; once built, the
                // same string is returned on every read.
                if (!string.IsNullOrEmpty(_pluginDataRoot)) return _pluginDataRoot;
                // Example result: <roaming AppData>\BRINOTRO\TrayTool\PluginData\zallador-atlas.
                // All directories and files below hang off it.
                _pluginDataRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BRINOTRO", "TrayTool", "PluginData", PluginId);
                return _pluginDataRoot;
            }
        }

        /// <summary>
        /// These three files sit directly in the data root, beside the stories, cache, logs and wv2
        /// directories.
        /// </summary>
        public static string SettingsPath => Path.Combine(PluginDataRoot, "settings.json");
        public static string EndpointsPath => Path.Combine(PluginDataRoot, "endpoints.json");
        public static string ParamSpecPath => Path.Combine(PluginDataRoot, "paramspec.json");

        /// <summary>
        /// The stories subtree holds index.json, geoindex.json and an items folder with one
        /// subfolder per story.
        /// </summary>
        public static string StoriesDir => Path.Combine(PluginDataRoot, "stories");
        public static string StoryIndexPath => Path.Combine(StoriesDir, "index.json");
        public static string GeoIndexPath => Path.Combine(StoriesDir, "geoindex.json");
        public static string StoryItemsDir => Path.Combine(StoriesDir, "items");
        public static string CacheDir => Path.Combine(PluginDataRoot, "cache");
        public static string LogsDir => Path.Combine(PluginDataRoot, "logs");
        public static string DiagLogPath => Path.Combine(LogsDir, "zallador-diag.jsonl");
        public static string WebView2DataDir => Path.Combine(PluginDataRoot, "wv2");

        /// <summary>
        /// The story id is joined as a single path segment under StoryItemsDir. For example, "abc"
        /// gives …\stories\items\abc.
        /// </summary>
        public static string StoryDir(string storyId) => Path.Combine(StoryItemsDir, storyId);

        /// <summary>
        /// 允许落入本地库的扩展名白名单。
        /// </summary>
        public static readonly string[] AllowedHarvestExtensions = [".md", ".txt", ".json", ".mp3", ".m4a", ".wav", ".opus"];
        /// <summary>
        /// Unlike AllowedHarvestExtensions, this list includes .ogg and leaves out the text formats
        /// .md, .txt and .json.
        /// </summary>
        public static readonly string[] AllowedAudioExtensions = [".mp3", ".m4a", ".wav", ".opus", ".ogg"];
    }
}
