/*
 * Reads and writes each game's user presets as a JSON array in one file per game under the presets
 * directory. Save and delete both load the current list, change it in memory, then pass the whole
 * list to WritePresetsAsync, so every change rewrites the file. Writing goes through a temporary
 * file that is then moved over the target. It also keeps entries from other gameIds, because
 * different gameIds can sanitize to the same file name. Loading returns an empty list on any
 * failure, so the store never throws for a missing or unreadable file.
 */
using System.IO;
using System.Text.Json;
using BRINOTRO.TrayTool.Plugins.CubitBar.Models;

namespace  BRINOTRO.TrayTool.Plugins.CubitBar.Services;

/// <summary>
/// XmpParamPresetStore 是 XMP 参数预设的文件持久化存储层，以游戏为单位将预设数据读写到独立 JSON 文件。
/// 职责：读取用户预设文件、写入/删除用户预设、文件损坏恢复与路径安全处理。
/// 线程模型：所有文件 IO 均使用异步 API，调用方可直接等待。
/// </summary>
internal sealed class XmpParamPresetStore
{
    /// <summary>JSON 读写选项：缩进输出，忽略属性名大小写以增加兼容性。</summary>
    private static readonly JsonSerializerOptions _opts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    // ==================== 读取 ====================

    /// <summary>
    /// 从磁盘加载指定游戏的用户预设列表。
    /// 如果预设文件不存在或损坏，返回空列表而非抛出异常。
    /// </summary>
    public async Task<List<XmpPreset>> LoadUserPresetsAsync(string gameId)
    {
        string path = GetPresetPath(gameId);

        // A missing file is the normal state before the first save and returns an empty list
        // without logging.
        if (!File.Exists(path))
            return [];

        try
        {
            await using var fs = File.OpenRead(path);
            // A file holding the JSON literal null gives null here, which becomes an empty list.
            // The filter below then drops entries written by other gameIds that share this file
            // name.
            var presets = await JsonSerializer.DeserializeAsync<List<XmpPreset>>(fs, _opts) ?? [];

            // 安全校验：过滤掉 GameId 不匹配的预设（防止跨游戏污染）
            presets.RemoveAll(p => p.GameId != gameId);

            CubitBarLogger.Store.Debug($"预设加载: gameId={gameId}, 共{presets.Count}个用户预设");
            return presets;
        }
        catch (Exception ex)
        {
            // Every failure, including a JsonException from a corrupt file, ends here.
            // WritePresetsAsync also ignores an unparsable file, so the next save replaces it with
            // only this game's list.
            CubitBarLogger.Store.Warning($"预设加载失败: gameId={gameId}, {ex.Message}");
            // 损坏的文件不覆盖，下次保存时会直接重新创建
            return [];
        }
    }

    // ==================== 写入 ====================

    /// <summary>
    /// 保存单个预设到磁盘（新增或覆盖）。
    /// 内置预设（IsBuiltin=true）不应调用此方法——调用方需自行过滤。
    /// </summary>
    public async Task SavePresetAsync(XmpPreset preset)
    {
        // The check runs before any disk read, so a builtin preset never causes file access.
        if (preset.IsBuiltin)
        {
            CubitBarLogger.Store.Warning($"内置预设不可保存到磁盘: {preset.Name}");
            return;
        }

        var all = await LoadUserPresetsAsync(preset.GameId);
        // Matching is by Id only: a known Id replaces the entry at its old position, and an
        // unknown Id appends.
        int idx = all.FindIndex(p => p.Id == preset.Id);

        if (idx >= 0)
        {
            all[idx] = preset; // 覆盖
        }
        else
        {
            all.Add(preset);   // 新增
        }

        // WritePresetsAsync catches its own exceptions, so a failed write does not surface to
        // callers of this method.
        await WritePresetsAsync(preset.GameId, all);
        CubitBarLogger.Store.Info($"预设已保存: gameId={preset.GameId}, name={preset.Name}");
    }

    // ==================== 删除 ====================

    /// <summary>
    /// 删除指定预设。
    /// 只允许删除用户预设（IsBuiltin=false），调用方需先确认预设对象来源。
    /// </summary>
    public async Task DeletePresetAsync(string gameId, string presetId)
    {
        var all = await LoadUserPresetsAsync(gameId);
        int removed = all.RemoveAll(p => p.Id == presetId && !p.IsBuiltin);

        // When no Id matched, the file is not rewritten at all.
        if (removed > 0)
        {
            await WritePresetsAsync(gameId, all);
            CubitBarLogger.Store.Info($"预设已删除: gameId={gameId}, presetId={presetId}");
        }
    }

    // ==================== 路径 ====================

    /// <summary>
    /// 安全化 gameId 为合法的文件名（字母数字与 '-' 之外的字符替换为 '_'）。
    /// Unicode 字母数字均保留。
    /// </summary>
    private static string GetPresetPath(string gameId)
    {
        // 只保留字母数字和破折号；其他字符一律替换为 '_'
        string safeName = string.Concat(gameId.Select(c =>
            char.IsLetterOrDigit(c) || c == '-' ? c : '_'));
        // Example: gameId "Game: 1" maps each of ':' and ' ' to '_', giving "Game__1.json".
        return Path.Combine(CubitBarConstants.PresetsDir, safeName + ".json");
    }

    /// <summary>
    /// 原子写入预设列表到磁盘：先写 .tmp 临时文件再替换，避免写入中途崩溃导致文件损坏。
    /// </summary>
    private static async Task WritePresetsAsync(string gameId, List<XmpPreset> presets)
    {
        string path = GetPresetPath(gameId);
        string tmpPath = path + ".tmp";
        try
        {
            // 同一文件可能被多个 gameId 共用：保留其他 gameId 的预设，只替换本 gameId 的部分
            var merged = new List<XmpPreset>();
            // The incoming list replaces every stored entry with this gameId. Any preset missing
            // from it is therefore dropped, which is how DeletePresetAsync removes one.
            if (File.Exists(path))
            {
                try
                {
                    await using var rs = File.OpenRead(path);
                    // Only JsonException is swallowed here. An IO error while reading falls to the
                    // outer catch and stops the write before the temporary file is created.
                    var existing = await JsonSerializer.DeserializeAsync<List<XmpPreset>>(rs, _opts);
                    if (existing != null)
                        merged.AddRange(existing.Where(p => p.GameId != gameId));
                }
                catch (JsonException) { }
            }
            merged.AddRange(presets);

            // File.Create truncates any .tmp left by an earlier failed write.
            await using (var fs = File.Create(tmpPath))
            {
                await JsonSerializer.SerializeAsync(fs, merged, _opts);
                await fs.FlushAsync();
            }
            // 原子替换：覆盖同名文件
            File.Move(tmpPath, path, overwrite: true);
        }
        catch (Exception ex)
        {
            // When the failure happens before the move, the previous file at path is left as it
            // was.
            CubitBarLogger.Store.Error($"预设写入失败: gameId={gameId}, {ex.Message}");
            // 清理残留的临时文件
            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
        }
    }
}
