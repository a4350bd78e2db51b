/*
 * Loads and saves the global settings object as indented JSON at a single path. LoadAsync
 * deserializes the file, runs MigrateAndRepair, and if anything changed, writes the corrected
 * object back through SaveAsync before returning it. SaveAsync serializes to a uniquely named temp
 * file next to the target, then moves it over the target while holding a static semaphore, so
 * saves within the process run one at a time. Neither method throws on I/O or JSON errors: loading
 * falls back to defaults and saving logs a warning.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Plugins.CubitBar.Models;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Services;

// ════════════════════════════════════════════════════════════════
//  CubitBarSettingsStore — JSON 全局设置持久化服务 (v2.0.4)
//  存储路径：CubitBarConstants.SettingsPath
// ════════════════════════════════════════════════════════════════

/// <summary>
/// Cubit.bar 全局设置 JSON 持久化服务。
/// 负责读写 <see cref="CubitBarSettings"/> 到 <c>CubitBarConstants.SettingsPath</c>。
/// 读取时兼容旧格式文件（缺失字段使用默认值）；写入采用原子替换写法防止中途崩溃损坏。
/// </summary>
internal sealed class CubitBarSettingsStore
{
    // JSON 序列化选项
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    // 写入并发锁
    private static readonly SemaphoreSlim _saveLock = new(1, 1);

    /// <summary>
    /// 从设置文件加载设置。
    /// 文件不存在时返回全默认值；读取失败时静默返回默认值（不抛异常）。
    /// </summary>
    /// <returns><see cref="CubitBarSettings"/> 对象（默认值或已保存的自定义值）。</returns>
    public async Task<CubitBarSettings> LoadAsync()
    {
        var path = CubitBarConstants.SettingsPath;
        // A missing file returns defaults without creating one. The first SaveAsync call writes
        // it.
        if (!File.Exists(path))
        {
            CubitBarLogger.Store.Debug("settings.json 不存在，使用默认设置");
            return new CubitBarSettings();
        }
        try
        {
            CubitBarSettings settings;
            await using (var fs = File.OpenRead(path))
            {
                // A JSON literal null becomes a fresh defaults object. Property names are matched
                // case-insensitively because of _jsonOpts.
                settings = await JsonSerializer.DeserializeAsync<CubitBarSettings>(
                    fs, _jsonOpts) ?? new CubitBarSettings();
            }
            CubitBarLogger.Store.Debug($"设置加载成功，版本={settings.SettingsVersion}");

            // MigrateAndRepair 返回 true 时自动重写一次
            if (MigrateAndRepair(settings))
            {
                // SaveAsync handles its own errors, so a failed rewrite still returns the repaired
                // settings. In that case the repair runs again on the next load.
                await SaveAsync(settings);
                CubitBarLogger.Store.Info($"设置已迁移/修复至 v{settings.SettingsVersion} 并落盘");
            }
            return settings;
        }
        catch (Exception ex)
        {
            CubitBarLogger.Store.Warning($"settings.json 读取失败，使用默认设置: {ex.Message}");
            // The unreadable file is left on disk, not overwritten, until some later SaveAsync
            // replaces it.
            return new CubitBarSettings();
        }
    }

    /// <summary>
    /// 将设置对象原子写入设置文件。
    /// 写入流程：先写 <c>.tmp</c> 临时文件 → 成功后 Move 覆盖目标文件（防止中途断电损坏）。
    /// 临时文件名含线程 ID + GUID，避免并发写冲突；finally 块保证临时文件必然被清理。
    /// </summary>
    /// <param name="settings">要保存的设置对象。</param>
    public async Task SaveAsync(CubitBarSettings settings)
    {
        var path = CubitBarConstants.SettingsPath;
        // 每次写入使用唯一临时文件名，避免多线程/进程并发写入时的文件锁竞争
        var tmpPath = $"{path}.{Environment.CurrentManagedThreadId}.{Guid.NewGuid():N}.tmp";

        // The semaphore is static, so saves from every store instance in this process queue behind
        // one another.
        await _saveLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var dir = Path.GetDirectoryName(path);
            // GetDirectoryName gives null or empty for a bare file name, and directory creation is
            // then skipped.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // 使用唯一临时文件写入，彻底消除多进程/线程下的 shared-open 错误
            await using (var fs = File.Create(tmpPath))
            {
                await JsonSerializer.SerializeAsync(fs, settings, _jsonOpts);
                // The stream is flushed and closed before the move, so the target never receives a
                // partially written file from this call.
                await fs.FlushAsync();
            }

            // 原子替换目标文件（overwrite=true）
            File.Move(tmpPath, path, overwrite: true);
            CubitBarLogger.Store.Debug("settings.json 已保存");
        }
        catch (Exception ex)
        {
            CubitBarLogger.Store.Warning($"settings.json 写入失败: {ex.Message}");
        }
        finally
        {
            // 无论成败都清理临时文件，防止磁盘残留
            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
            // After a successful move the temp file no longer exists. After a failure it is
            // deleted here. The lock is released on both paths.
            _saveLock.Release();
        }
    }

    /// <summary>
    /// v2.1.2 字段级迁移 + 读取健壮层。
    /// - 老用户 settings.json 仅有 ThemeOverride 时，一次性派生 ActiveSkinId(等价映射)。
    /// - 非法 id / 非法颜色 / 越界数值一律兜底为安全默认。
    /// </summary>
    /// <returns>true = 有字段被修正，落盘保护</returns>
    private static bool MigrateAndRepair(CubitBarSettings s)
    {
        bool touched = false;

        // 1) v1 → v2 迁移：用户在旧版选过 Paper 浅色，沿用到新"箔"体系
        if (s.SettingsVersion < 2)
        {
            // Only "light", in any case, changes the skin. Every other value keeps the loaded
            // ActiveSkinId, but the version still moves to 2, so this block runs once per file.
            if (string.Equals(s.ThemeOverride, "light", StringComparison.OrdinalIgnoreCase))
                s.ActiveSkinId = CatalogSkinIdPaper;
            s.SettingsVersion = 2;
            touched = true;
            CubitBarLogger.Store.Info($"[迁移] ThemeOverride=\"{s.ThemeOverride}\" → ActiveSkinId=\"{s.ActiveSkinId}\"");
        }

        // 2) id 白名单：只认 catalog；未知 id 兜底
        var resolved = Skin.SkinCatalog.GetById(s.ActiveSkinId);
        // The comparison ignores case, so an id that differs only in case is kept as stored. An id
        // that resolves to a different catalog entry is replaced with that entry's id.
        if (!string.Equals(resolved.Id, s.ActiveSkinId, StringComparison.OrdinalIgnoreCase))
        {
            CubitBarLogger.Store.Warning($"[修复] 未知皮肤 id \"{s.ActiveSkinId}\" → \"{resolved.Id}\"");
            s.ActiveSkinId = resolved.Id;
            touched = true;
        }

        // 3) 参数越界钳制
        var clampedScale = Math.Clamp(s.SkinCornerScale, 0.4, 1.6);
        // For example, 2.0 becomes 1.6 and 0.2 becomes 0.4. A difference under 1e-6 is not treated
        // as a change, so it is neither repaired nor saved.
        if (Math.Abs(clampedScale - s.SkinCornerScale) > 1e-6)
        {
            s.SkinCornerScale = clampedScale;
            touched = true;
        }

        // 4) 强调色合法性校验（不合法一律丢弃）
        if (!string.IsNullOrWhiteSpace(s.SkinAccentOverride) && !IsValidHexColor(s.SkinAccentOverride))
        {
            CubitBarLogger.Store.Warning($"[修复] 非法强调色 \"{s.SkinAccentOverride}\" 已清空");
            s.SkinAccentOverride = null;
            touched = true;
        }

        // A true result makes LoadAsync save the settings back to disk.
        return touched;
    }

    private const string CatalogSkinIdPaper = "cubit.skin.paper";

    private static bool IsValidHexColor(string hex)
    {
        var s = hex.Trim();
        // Surrounding whitespace is ignored for validation, but the stored value is not trimmed.
        if (s.Length == 0 || s[0] != '#') return false;
        int len = s.Length - 1;
        // After "#", 3, 6 or 8 hex digits are accepted: "#FFF" and "#80FF0000" pass, while
        // "#12345" and "FFF" fail.
        if (len is not (3 or 6 or 8)) return false;
        for (int i = 1; i < s.Length; i++)
            if (!Uri.IsHexDigit(s[i])) return false;
        return true;
    }
}
