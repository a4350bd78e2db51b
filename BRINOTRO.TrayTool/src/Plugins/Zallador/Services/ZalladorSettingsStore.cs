/*
 * Keeps one process-wide settings object and persists it as JSON at
 * ZalladorConstants.SettingsPath. Load reads the file, moves an unreadable one aside, falls back
 * to defaults, runs ValidateAndRepair, reloads the endpoint registry and writes back when
 * something changed. Save and Replace repeat the same repair, reload and write sequence under the
 * same lock. SaveCore writes to a temporary file and then swaps it into place.
 */
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Services
{
    /// <summary>
    /// 设置持久化层：<c>ZalladorConstants.SettingsPath</c>。
    /// <para>
    /// 载入时执行「自愈校验」（ValidateAndRepair），保证任何损坏状态下
    /// 都能得到可工作的运行配置，绝不因配置问题阻断插件启动。
    /// </para>
    /// </summary>
    internal sealed class ZalladorSettingsStore
    {
        /// <summary>
        /// Lazy builds the single instance on first access to Instance; the private constructor
        /// blocks other instances.
        /// </summary>
        private static readonly Lazy<ZalladorSettingsStore> _inst = new(() => new ZalladorSettingsStore());
        public static ZalladorSettingsStore Instance => _inst.Value;

        private readonly object _lock = new();
        /// <summary>
        /// Current returns this reference without taking the lock; Load and Replace swap it, so a
        /// caller holding an older reference keeps the old object.
        /// </summary>
        private ZalladorSettings _current = new();
        public ZalladorSettings Current => _current;

        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        private ZalladorSettingsStore() { }

        /// <summary>载入设置；失败或缺失时回退默认并持久化一份。</summary>
        public void Load()
        {
            lock (_lock)
            {
                string path = ZalladorConstants.SettingsPath;
                ZalladorSettings? loaded = null;
                try
                {
                    if (File.Exists(path))
                    {
                        var json = File.ReadAllText(path);
                        // Deserialize returns null for a file containing the JSON literal null,
                        // and malformed JSON throws into the catch below.
                        loaded = JsonSerializer.Deserialize<ZalladorSettings>(json, JsonOpts);
                        if (loaded == null)
                        {
                            ZalladorLogger.Config.Warning("设置文件解析为 null，将使用默认值");
                        }
                    }
                    else
                    {
                        ZalladorLogger.Config.Info("设置文件不存在，使用默认值并创建");
                    }
                }
                catch (Exception ex)
                {
                    // 损坏：备份并使用默认值
                    try
                    {
                        // The backup name adds ".bad-" plus local time as yyyyMMdd-HHmmss;
                        // overwrite true replaces a backup made within the same second.
                        var bad = path + $".bad-{DateTime.Now:yyyyMMdd-HHmmss}";
                        File.Move(path, bad, overwrite: true);
                        ZalladorLogger.Config.Warning($"设置文件损坏，已备份为 {Path.GetFileName(bad)}：{ex.Message}");
                    }
                    catch
                    {
                        // If the move fails, the damaged file stays in place and the SaveCore call
                        // below overwrites it, because loaded is still null.
                        ZalladorLogger.Config.Warning($"设置文件损坏且备份失败：{ex.Message}");
                    }
                }

                _current = loaded ?? new ZalladorSettings();
                // Repair runs before the registry reload, so the registry only ever receives
                // repaired values.
                int repaired = _current.ValidateAndRepair();
                ZalladorEndpointRegistry.Instance.Reload(_current);

                ZalladorLogger.Config.Info(
                    $"设置载入完成 ▸ 站点 {_current.SiteOrigin} · 默认区段 {_current.DefaultSectionId} · " +
                    $"自定义源 {_current.CustomOrigins.Count} · 自愈 {repaired} 项");

                // 缺失、损坏或经自愈修正时写回（保证文件存在且为已校验状态）
                if (loaded == null || repaired > 0)
                {
                    SaveCore();
                }
            }
        }

        /// <summary>保存当前设置（含自愈）。</summary>
        public void Save()
        {
            lock (_lock)
            {
                // The repair count is ignored here; Save writes unconditionally.
                _current.ValidateAndRepair();
                ZalladorEndpointRegistry.Instance.Reload(_current);
                SaveCore();
            }
        }

        /// <summary>整体替换设置（用于「保存并重启」）。</summary>
        public void Replace(ZalladorSettings settings)
        {
            lock (_lock)
            {
                // A null argument becomes defaults; otherwise the passed object itself becomes
                // Current.
                _current = settings ?? new ZalladorSettings();
                _current.ValidateAndRepair();
                ZalladorEndpointRegistry.Instance.Reload(_current);
                SaveCore();
                ZalladorLogger.Config.Info("设置已更新并生效");
            }
        }

        private void SaveCore()
        {
            string path = ZalladorConstants.SettingsPath;
            // Writing a sibling temporary file first leaves the existing settings file intact if
            // serialization or writing fails.
            string tmp = path + ".tmp";
            try
            {
                Directory.CreateDirectory(ZalladorConstants.PluginDataRoot);
                var json = JsonSerializer.Serialize(_current, JsonOpts);
                File.WriteAllText(tmp, json);
                if (File.Exists(path))
                {
                    // The null backup argument means File.Replace keeps no copy of the previous
                    // file.
                    File.Replace(tmp, path, null);
                }
                else
                {
                    File.Move(tmp, path);
                }
                ZalladorLogger.Config.Debug($"设置已保存: {path}");
            }
            catch (Exception ex)
            {
                ZalladorLogger.Config.Exception(ex, "保存设置失败");
                // Failures are logged, not rethrown, so callers are not told and the in-memory
                // settings stay updated; the leftover temporary file is removed.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }
    }
}
