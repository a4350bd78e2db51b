/*
 * Loads UI strings from JSON language packs embedded in the assembly and serves them by key
 * through one lazily created singleton. Initialize and SwitchLanguage map a code to en-US, zh-CN
 * or ja-JP and load that pack into the active table. A failed load drops back to en-US and, if no
 * table has been loaded at all, to a small built-in English table. T looks a key up in the active
 * table, then in other packs kept in a shared cache, and returns the key itself when nothing
 * matches. TForLang reads one key from any pack without touching the active state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.I18n;

/// <summary>
/// BRINOTRO 多语言资源管理器 — 加载嵌入 JSON 语言包
/// </summary>
public sealed class LocalizationManager
{
    /// <summary>
    /// Lazy defers construction to the first read of Instance, and the private constructor keeps
    /// this the only instance.
    /// </summary>
    private static readonly Lazy<LocalizationManager> _instance = new(() => new());
    public static LocalizationManager Instance => _instance.Value;

    /// <summary>当前生效语言</summary>
    public string CurrentLanguage => _currentLang;

    /// <summary>语言已切换事件</summary>
    public event Action? LanguageChanged;

    /// <summary>
    /// Active key table for _currentLang. Load and InjectFallback replace the whole dictionary
    /// rather than editing it. A Count of zero is how Load tells that nothing has been loaded yet.
    /// </summary>
    private Dictionary<string, string> _strings = new();
    /// <summary>
    /// Starts as en-US before any load. Load changes it only after a pack parses to a non-empty
    /// table, so after a fallback it names the pack actually in use, not the one requested.
    /// </summary>
    private string _currentLang = "en-US";

    /// <summary>
    /// Parsed packs by language code, filled by Load, GetOrLoadLang and InjectFallback. Resolve
    /// reads fallback packs from here, so a pack that loaded once is not parsed again on later
    /// lookups.
    /// </summary>
    private readonly ConcurrentDictionary<string, Dictionary<string, string>> _langCache = new();

    private LocalizationManager() { }

    public void Initialize(string languageCode)
    {
        // Unlike SwitchLanguage, this always loads, even when the code resolves to the current
        // language, and it raises no LanguageChanged event.
        var resolved = ResolveLanguage(languageCode);
        Load(resolved);
    }

    // ── 启动自检：枚举所有语言包 JSON 解析是否正常 ──
    public void ValidateAllLanguageFiles()
    {
        // Fixed list of the three codes ResolveLanguage can return. Each pack is read and parsed
        // only to log its key count or where parsing failed; nothing here changes the active table
        // or the cache.
        var langs = new[] { "en-US", "zh-CN", "ja-JP" };
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        foreach (var lang in langs)
        {
            var resourceName = $"BRINOTRO.TrayTool.Resources.I18n.{lang}.json";
            try
            {
                using var stream = asm.GetManifestResourceStream(resourceName);
                if (stream == null)
                {
                    Logger.Warning($"[I18n] ValidateAll: resource missing: {resourceName}");
                    continue;
                }
                using var sr = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8);
                var json = sr.ReadToEnd();
                // Uses the same lenient options as Load, so a pack that passes here parses the
                // same way there.
                var data = JsonSerializer.Deserialize<Dictionary<string, string>>(json,
                    new JsonSerializerOptions { AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip });
                Logger.Info($"[I18n] ValidateAll: {lang} OK ({data?.Count ?? 0} keys)");
            }
            catch (JsonException jx)
            {
                Logger.Error($"[I18n] ValidateAll: {lang}.json INVALID at line {jx.LineNumber}, col {jx.BytePositionInLine}: {jx.Message}");
            }
            catch (Exception ex)
            {
                Logger.Error($"[I18n] ValidateAll: {lang} error: {ex.Message}");
            }
        }
    }

    public void SwitchLanguage(string languageCode)
    {
        var resolved = ResolveLanguage(languageCode);
        // The comparison uses the resolved code, so passing "zh" while zh-CN is active returns
        // here without reloading or raising LanguageChanged.
        if (resolved == _currentLang) return;
        // If the requested pack fails and Load falls back to en-US, _currentLang becomes en-US.
        // The event still fires, and the log line below still shows the requested code.
        Load(resolved);
        // Raised only after the new table is in place, so handlers that call T already get the new
        // strings.
        LanguageChanged?.Invoke();
        Logger.Info($"[I18n] 语言已切换: {resolved}");
    }

    /// <summary>
    /// string.Format runs only when args are given. For example, "Saved {0} items" with args 3
    /// gives "Saved 3 items", while with no args the raw text comes back, braces included. For a
    /// missing key, the key text is returned and the args are dropped.
    /// </summary>
    public string T(string key, params object[] args)
    {
        var val = Resolve(key);
        if (val == null)
        {
            Logger.Debug($"[I18n] 未找到翻译键: {key}");
            return key;
        }
        return args.Length > 0 ? string.Format(val, args) : val;
    }

    /// <summary>
    /// Lookup order is the active table first, then each language from FallbackChain. For example,
    /// an active zh-CN table that lacks "menu.mute" is answered from the en-US pack.
    /// </summary>
    private string? Resolve(string key)
    {
        if (_strings.TryGetValue(key, out var v)) return v;

        foreach (var lang in FallbackChain(_currentLang))
        {
            var fb = GetOrLoadLang(lang);
            if (fb != null && fb.TryGetValue(key, out var fv))
                return fv;
        }

        return null;
    }

    /// <summary>
    /// Only the three codes that ResolveLanguage produces reach here. ja-JP, and anything else,
    /// tries en-US and then zh-CN, while en-US and zh-CN each fall back only to the other.
    /// </summary>
    private static IEnumerable<string> FallbackChain(string lang) => lang switch
    {
        "zh-CN" => new[] { "en-US" },
        "en-US" => new[] { "zh-CN" },
        _ => new[] { "en-US", "zh-CN" },
    };

    /// <summary>
    /// Returns a parsed pack from the cache or reads it from the resources. A missing, empty or
    /// unreadable pack returns null and is not cached, so it is read again on the next lookup that
    /// reaches it.
    /// </summary>
    private Dictionary<string, string>? GetOrLoadLang(string lang)
    {
        if (_langCache.TryGetValue(lang, out var cached)) return cached;

        try
        {
            var resourceName = $"BRINOTRO.TrayTool.Resources.I18n.{lang}.json";
            var asm = Assembly.GetExecutingAssembly();
            using var stream = asm.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                Logger.Warning($"[I18n] Fallback resource not found: {resourceName}");
                return null;
            }

            using var sr = new StreamReader(stream, Encoding.UTF8);
            var json = sr.ReadToEnd();

            var data = JsonSerializer.Deserialize<Dictionary<string, string>>(json,
                new JsonSerializerOptions { AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip });
            if (data == null || data.Count == 0) return null;
            // Only non-empty packs are stored.
            _langCache[lang] = data;
            Logger.Info($"[I18n] Fallback pack loaded: {lang} ({data.Count} keys)");
            return data;
        }
        catch (Exception ex)
        {
            Logger.Error($"[I18n] Fallback pack load failed: {lang}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Resolves the code the same way SwitchLanguage does, then reads and parses the whole resource
    /// on every call, bypassing both _langCache and the active table. A missing resource, an absent
    /// key or any exception all give null rather than the key text.
    /// </summary>
    public string? TForLang(string langCode, string key)
    {
        var lang = ResolveLanguage(langCode);
        try
        {
            var resourceName = $"BRINOTRO.TrayTool.Resources.I18n.{lang}.json";
            var asm = Assembly.GetExecutingAssembly();
            using var stream = asm.GetManifestResourceStream(resourceName);
            if (stream == null) return null;
            using var sr = new StreamReader(stream, Encoding.UTF8);
            var json = sr.ReadToEnd();
            var data = JsonSerializer.Deserialize<Dictionary<string, string>>(json,
                new JsonSerializerOptions { AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip });
            return data != null && data.TryGetValue(key, out var v) ? v : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Recursion goes at most one level deep: the en-US retry passes isFallbackAttempt, and en-US
    /// never retries itself. A missing resource, a parse error and any other exception all follow
    /// the same rule; only an empty parse result skips the en-US retry.
    /// </summary>
    private void Load(string lang, bool isFallbackAttempt = false)
    {
        try
        {
            var resourceName = $"BRINOTRO.TrayTool.Resources.I18n.{lang}.json";
            var asm = Assembly.GetExecutingAssembly();
            using var stream = asm.GetManifestResourceStream(resourceName);

            // When the active table came from an earlier successful load, a failure here leaves
            // both it and _currentLang unchanged, because InjectFallback runs only while _strings
            // is empty.
            if (stream == null)
            {
                Logger.Warning($"[I18n] Language resource not found: {resourceName}");
                // 回退到 en-US；en-US 本身缺失时补内建兜底包。
                if (!isFallbackAttempt && lang != "en-US") Load("en-US", isFallbackAttempt: true);
                else if (_strings.Count == 0) InjectFallback();
                return;
            }

            using var sr = new StreamReader(stream, Encoding.UTF8);
            var json = sr.ReadToEnd();

            Dictionary<string, string>? data;
            try
            {
                // AllowTrailingCommas + ReadCommentHandling.Skip: tolerate trailing commas and comments
                data = JsonSerializer.Deserialize<Dictionary<string, string>>(json,
                    new JsonSerializerOptions { AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException jex)
            {
                Logger.Error($"[I18n] JSON parse error in {lang}.json at line {jex.LineNumber}, col {jex.BytePositionInLine}: {jex.Message}");
                // Fallback to en-US if current language fails to parse.
                // en-US 自身解析失败时不再回退，保留 InjectFallback 出口。
                if (!isFallbackAttempt && lang != "en-US")
                {
                    Logger.Warning($"[I18n] Falling back to en-US due to parse error in {lang}.json");
                    Load("en-US", isFallbackAttempt: true);
                }
                else if (_strings.Count == 0) InjectFallback();
                return;
            }

            // A null or empty parse result does not fall back to en-US. The current table is kept
            // unless nothing has been loaded yet.
            if (data == null || data.Count == 0)
            {
                Logger.Warning($"[I18n] Parsed {lang}.json is empty");
                if (_strings.Count == 0) InjectFallback();
                return;
            }

            // The table, the current code and the cache entry are set together, and only after a
            // successful non-empty parse.
            _strings = data;
            _currentLang = lang;
            _langCache[lang] = data;
            Logger.Info($"[I18n] Loaded {lang}: {_strings.Count} keys");
        }
        catch (Exception ex)
        {
            Logger.Error($"[I18n] Failed to load {lang}: {ex.Message}");
            // Exceptions from reading the stream land here and follow the same fallback rule as a
            // missing resource.
            if (!isFallbackAttempt && lang != "en-US") Load("en-US", isFallbackAttempt: true);
            else if (_strings.Count == 0) InjectFallback();
        }
    }

    /// <summary>
    /// Maps a setting value to one of three pack codes. "auto" follows CurrentUICulture by prefix,
    /// so zh-TW gives zh-CN and fr-FR gives en-US. Explicit values accept the full code or its
    /// two-letter form, and anything else becomes en-US.
    /// </summary>
    private static string ResolveLanguage(string code)
    {
        if (code == "auto")
        {
            var sysLang   = CultureInfo.CurrentUICulture.Name;
            if (sysLang.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return "zh-CN";
            if (sysLang.StartsWith("ja", StringComparison.OrdinalIgnoreCase)) return "ja-JP";
            return "en-US";
        }
        return code switch
        {
            "zh-CN" or "zh" => "zh-CN",
            "en-US" or "en" => "en-US",
            "ja-JP" or "ja" => "ja-JP",  // 日本語言包
            _ => "en-US"
        };
    }

    /// <summary>
    /// Built-in English table used when no pack could be loaded. Keys not listed here still go
    /// through the fallback chain and otherwise come back as their key text.
    /// </summary>
    private void InjectFallback()
    {
        _strings = new Dictionary<string, string>
        {
            ["app.name"]                          = "BRINOTRO",
            ["menu.show"]                         = "Show BRINOTRO",
            ["menu.hide"]                         = "Hide BRINOTRO",
            ["menu.mute"]                         = "Mute",
            ["menu.unmute"]                       = "Unmute",
            ["menu.settings"]                     = "Settings...",
            ["menu.about"]                        = "About BRINOTRO",
            ["menu.quit"]                         = "Quit BRINOTRO",
            ["menu.skins"]                        = "Switch Skin",
            ["menu.emotions"]                     = "Emotion Presets",
            ["menu.restart_unity"]                = "Restart Character Process",
            ["menu.browse_unity"]                 = "Browse for BRINOTRO.exe...",
            ["dialog.browse_unity.title"]         = "Select BRINOTRO.exe",
            // 状态文案
            ["status.offline"]                    = "Offline",
            ["status.initializing"]               = "Starting",
            ["status.standby"]                    = "Standby",
            ["status.connecting"]                 = "Connecting",
            ["status.attaching"]                  = "Attaching",
            ["status.monitoring"]                 = "Running",
            ["status.ipclost"]                    = "Running",   // IPCLost 与 Monitoring 同显示为 Running
            ["status.recovering"]                 = "Recovering",
            ["status.error"]                      = "Error",
            ["status.shuttingdown"]               = "Exiting",
            // Guardian 崩溃自动恢复气泡
            ["toast.guardian.crash"]              = "BRINOTRO exited unexpectedly. Auto-recovering...",
            ["toast.guardian.give_up"]            = "BRINOTRO could not recover. Please restart manually.",
            ["toast.guardian.ok"]                 = "BRINOTRO is running again.",
            // 设置窗口
            ["settings.title"]                    = "BRINOTRO Settings",
            ["settings.tab.general"]              = "General",
            ["settings.tab.character"]            = "Character",
            ["settings.tab.audio"]                = "Audio",
            ["settings.tab.gateway"]              = "AI Gateway",
            ["settings.tab.advanced"]             = "Advanced",
            ["settings.tab.license"]              = "License",

            // 语言设置
            ["settings.language"]                 = "Interface Language",
            ["settings.language.auto"]            = "Auto (Follow System)",

            // 通用术语
            ["settings.section.basic"]            = "Basic",
            ["settings.save"]                     = "Save",
            ["settings.cancel"]                   = "Cancel",
        };
        // Caching it under en-US makes GetOrLoadLang return this table instead of retrying the
        // en-US resource during fallback lookups. _currentLang is left as it was.
        _langCache["en-US"] = _strings;
    }
}

/// <summary>便捷翻译静态入口</summary>
public static class L10n
{
    /// <summary>
    /// Static shortcuts that forward to the singleton, so callers need not go through Instance.
    /// </summary>
    public static string T(string key, params object[] args) => LocalizationManager.Instance.T(key, args);
    public static string? TLang(string langCode, string key) => LocalizationManager.Instance.TForLang(langCode, key);
}
