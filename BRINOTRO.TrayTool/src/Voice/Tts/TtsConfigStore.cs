/*
 * Persists one TtsConfig as indented JSON and keeps the live instance in a volatile field that is
 * always replaced whole. When the file changes on disk, it reloads the config and raises
 * ConfigReloaded, the only place that event fires. LoadAsync must run first: it writes defaults or
 * reads the file, then starts the watcher. UpdateAsync edits a copy, saves it and then publishes
 * it, while SaveAsync pauses watcher events around its own write.
 */
using System.Text;
using System.Text.Json;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice.Tts;

/// <summary>
/// TTS 配置持久化：Constants.AppDataDir/tts_config.json
/// 热更新：文件变更后自动重载并通知订阅者
/// </summary>
public sealed class TtsConfigStore : IDisposable
{
    private static readonly Lazy<TtsConfigStore> _lazy = new(() => new TtsConfigStore());
    public static TtsConfigStore Instance => _lazy.Value;

    private static readonly string ConfigPath = Path.Combine(Constants.AppDataDir, "tts_config.json");
    private const string Tag = "[TtsConfig]";

    public event EventHandler<TtsConfig>? ConfigReloaded;

    /// <summary>
    /// Starts as defaults so Current is usable before LoadAsync. Being volatile, readers on any
    /// thread see the latest reference assigned by a load, an update or a reload.
    /// </summary>
    private volatile TtsConfig _current = new();
    private readonly object _writeLock = new();

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private FileSystemWatcher? _watcher;
    private bool _disposed;

    // ================================================================
    // 公开属性
    // ================================================================

    public TtsConfig Current => _current;

    // ================================================================
    // 构造
    // ================================================================

    private TtsConfigStore()
    {
    }

    // ================================================================
    // 加载与监听
    // ================================================================

    public async Task LoadAsync()
    {
        if (!File.Exists(ConfigPath))
        {
            Logger.Info($"{Tag} 配置文件不存在，写入默认值: {ConfigPath}");
            _current = new TtsConfig();
            await SaveAsync(_current);
        }
        else
        {
            // A file that cannot be read or parsed yields defaults in memory only, and the file on
            // disk is left unchanged.
            _current = await ReadFromFileAsync() ?? new TtsConfig();
            Logger.Info($"{Tag} 配置加载完成  engine={_current.PrimaryEngine}  voice={_current.DefaultVoiceId}  streaming={_current.EnableStreaming}");
        }

        // The watcher starts after the initial save, so the missing-file branch writes while
        // _watcher is still null and triggers no reload.
        StartWatcher();
    }

    // ================================================================
    // 更新配置
    // ================================================================

    /// <summary>更新配置并写入文件</summary>
    public async Task UpdateAsync(Action<TtsConfig> mutate)
    {
        // The change is applied to a copy, and _current is swapped only after the save completes.
        // If mutate or the write throws, Current keeps the previous settings.
        var copy = ShallowCopy(_current);
        mutate(copy);
        await SaveAsync(copy);
        _current = copy;
        Logger.Debug($"{Tag} 配置已更新");
    }

    /// <summary>直接写入文件</summary>
    public async Task SaveAsync(TtsConfig config)
    {
        lock (_writeLock)
        {
            var dir = Path.GetDirectoryName(ConfigPath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }

        var json = JsonSerializer.Serialize(config, _jsonOpts);

        // 禁用监听避免写后立刻重载
        if (_watcher != null) _watcher.EnableRaisingEvents = false;
        try
        {
            await File.WriteAllTextAsync(ConfigPath, json, Encoding.UTF8);
            Logger.Debug($"{Tag} 配置已写入: {ConfigPath}");
        }
        finally
        {
            if (_watcher != null) _watcher.EnableRaisingEvents = true;
        }
    }

    // ================================================================
    // 热更新
    // ================================================================

    private void StartWatcher()
    {
        var dir = Path.GetDirectoryName(ConfigPath)!;
        var name = Path.GetFileName(ConfigPath);

        _watcher = new FileSystemWatcher(dir, name)
        {
            NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };
        _watcher.Changed += OnFileChanged;
        Logger.Debug($"{Tag} 热更新监听已启动: {ConfigPath}");
    }

    /// <summary>
    /// One save can raise several Changed events. Each waits 300 ms and rereads on its own, so a
    /// single edit may reload and notify subscribers more than once.
    /// </summary>
    private async void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        // 延迟 300ms 等文件写完
        await Task.Delay(300);
        var newConfig = await ReadFromFileAsync();
        // An unreadable or invalid file keeps the current config and raises no event.
        if (newConfig == null) return;

        _current = newConfig;
        Logger.Info($"{Tag} 配置文件热重载  engine={newConfig.PrimaryEngine}  voice={newConfig.DefaultVoiceId}");
        // Subscriber exceptions are caught and logged here because this handler is async void,
        // where an escaping exception would be rethrown on a thread-pool thread.
        try { ConfigReloaded?.Invoke(this, newConfig); }
        catch (Exception ex) { Logger.Warning($"{Tag} ConfigReloaded 事件异常: {ex.Message}"); }
    }

    // ================================================================
    // IO 辅助
    // ================================================================

    private async Task<TtsConfig?> ReadFromFileAsync()
    {
        // Makes up to three attempts. An IOException, such as the file still being held by its
        // writer, waits 100, 200 and then 300 ms, and null is returned after the third. Any other
        // exception, such as malformed JSON, is logged and returns null at once.
        for (int retry = 0; retry < 3; retry++)
        {
            try
            {
                var json = await File.ReadAllTextAsync(ConfigPath, Encoding.UTF8);
                return JsonSerializer.Deserialize<TtsConfig>(json, _jsonOpts);
            }
            catch (IOException)
            {
                await Task.Delay(100 * (retry + 1));
            }
            catch (Exception ex)
            {
                Logger.Warning($"{Tag} 配置解析失败: {ex.Message}");
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Copies by serializing and deserializing, so the result gets its own EmotionProfiles array
    /// and VoicePresets list, and mutating them leaves src untouched.
    /// </summary>
    private static TtsConfig ShallowCopy(TtsConfig src)
    {
        var json = JsonSerializer.Serialize(src, _jsonOpts);
        return JsonSerializer.Deserialize<TtsConfig>(json, _jsonOpts) ?? new TtsConfig();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _watcher?.Dispose();
    }
}
