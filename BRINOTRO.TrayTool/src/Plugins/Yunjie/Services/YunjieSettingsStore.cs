/*
 * Holds the plugin's current settings as a lazily created singleton and keeps the disk, memory and
 * endpoint registry in step. Load reads the JSON file, falls back to defaults on a missing file or
 * any read or parse error, repairs the result, publishes it and reloads the registry. It writes
 * back only if repair changed something. Save repairs, publishes and reloads before writing
 * through AtomicWrite, so new settings take effect even when the write fails.
 */
using System.IO;
using BRINOTRO.TrayTool.Plugins.Yunjie.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Plugins.Yunjie.Services
{
    /// <summary>
    /// 设置持久化（线程安全）。
    ///
    ///   - 文件读写操作 try/catch，任何 IO/解析异常都用 Warning 日志
    ///   - 使用 lock 对象确保线程安全
    ///   - 加载后立即"自愈"修正非法值
    ///   - 保存采用"先写 .tmp → fsync → File.Move"原子写入
    /// </summary>
    internal sealed class YunjieSettingsStore
    {
        private static readonly Lazy<YunjieSettingsStore> _inst = new(() => new YunjieSettingsStore());
        public static YunjieSettingsStore Instance => _inst.Value;

        private readonly object _lock = new();
        private YunjieSettings _current = new();

        public YunjieSettings Current
        {
            // The lock only guards swapping the reference; readers get the very instance that was
            // published.
            get { lock (_lock) return _current; }
        }

        /// <summary>
        /// Enums are written as names and null properties are left out; Load reads with the same
        /// options, so the file round-trips.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private YunjieSettingsStore() { }

        /// <summary>加载设置；异常回落默认值，加载后自愈。</summary>
        public void Load()
        {
            YunjieSettings loaded;
            try
            {
                var path = YunjieConstants.SettingsPath;
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    // A file containing the JSON literal null deserializes to null and is replaced
                    // by defaults.
                    loaded = JsonSerializer.Deserialize<YunjieSettings>(json, JsonOpts) ?? new YunjieSettings();
                    YunjieLogger.Config.Info("设置已加载");
                }
                else
                {
                    loaded = new YunjieSettings();
                    YunjieLogger.Config.Info("设置文件不存在，使用默认值");
                }
            }
            catch (Exception ex)
            {
                loaded = new YunjieSettings();
                YunjieLogger.Config.Warning($"设置加载失败，回落默认值: {ex.Message}");
            }

            // 加载后修正所有超出可设范围的值
            var needSave = loaded.ValidateAndRepair();

            lock (_lock)
            {
                _current = loaded;
            }

            // The registry is reloaded before any write-back, so the repaired settings are in
            // effect even if the save below fails.
            YunjieEndpointRegistry.Instance.Reload(loaded);

            if (needSave)
            {
                YunjieLogger.Config.Info("设置已自愈，回写磁盘");
                Save(loaded);
            }
        }

        /// <summary>保存设置：校验 → 更新当前 → 原子写入。</summary>
        public void Save(YunjieSettings settings)
        {
            // Repairs the caller's object in place; exceptions from repair or from Reload are
            // outside the try and reach the caller, while write errors are only logged.
            settings.ValidateAndRepair();

            lock (_lock)
            {
                _current = settings;
            }

            // 先 Reload 再写盘——写盘失败不阻断生效（设置以内存为准）。
            YunjieEndpointRegistry.Instance.Reload(settings);

            try
            {
                var dir = Path.GetDirectoryName(YunjieConstants.SettingsPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var json = JsonSerializer.Serialize(settings, JsonOpts);
                AtomicWrite(YunjieConstants.SettingsPath, json);

                YunjieLogger.Config.Info("设置已保存");
            }
            catch (Exception ex)
            {
                YunjieLogger.Config.Warning($"设置保存失败: {ex.Message}");
            }
        }

        /// <summary>原子文件写入。</summary>
        internal static void AtomicWrite(string path, string content)
        {
            // Writes to a sibling .tmp file, flushes the writer and then the OS buffers to disk,
            // and only then replaces the target, so a crash before the move leaves the old file
            // intact; errors propagate to the caller.
            var tmp = path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sw = new StreamWriter(fs))
            {
                sw.Write(content);
                sw.Flush();
                fs.Flush(flushToDisk: true);
            }
            File.Move(tmp, path, overwrite: true);
        }
    }
}
