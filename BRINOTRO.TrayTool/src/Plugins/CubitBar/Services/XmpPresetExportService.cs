/*
 * Transfers presets between the app and .cubitpreset files chosen through the Microsoft.Win32 file
 * dialogs. Export drops builtin presets, wraps the rest in a CubitPresetFile carrying the version,
 * game id, game name and time, and writes it through a temporary file. Import takes either a
 * dialog pick or a path and checks the file size. It then parses the container and requires
 * version "1.0" and a GameId matching the target. Next it builds fresh copies with new Ids, the
 * target game's id and names unique among the caller's user presets. Import writes nothing itself:
 * the copies come back in an ImportResult for the caller to save.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Plugins.CubitBar.Models;
using Microsoft.Win32;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Services;

/// <summary>
/// XmpPresetExportService 是参数预设导出/导入服务，负责将预设序列化为 .cubitpreset 文件
/// 及从该格式反序列化并导入。
/// 文件格式为带元数据包裹的 JSON（CubitPresetFile），保障版本管理和来源追溯。
/// </summary>
internal sealed class XmpPresetExportService
{
    /// <summary>当前支持的预设文件格式版本。</summary>
    private const string SupportedVersion = "1.0";

    /// <summary>JSON 读写选项：忽略属性名大小写，增强兼容性。</summary>
    private static readonly JsonSerializerOptions _opts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>最大允许的预设文件大小（5 MB），防止超大文件导致内存问题。</summary>
    private const long MaxImportFileSizeBytes = 5 * 1024 * 1024;

    // ==================== 导出 ====================

    /// <summary>
    /// 将用户预设导出为 .cubitpreset 文件。
    /// 弹出 SaveFileDialog 由用户指定路径，内置预设不会被导出。
    /// 返回 true 表示导出成功，false 表示已取消或失败。
    /// </summary>
    public async Task<bool> ExportAsync(string gameId, string gameName,
        IReadOnlyList<XmpPreset> presetsToExport)
    {
        // Only gameId is validated. An empty gameName still works and yields the default file name
        // "presets-presets.cubitpreset" through SanitizeFilename.
        ArgumentException.ThrowIfNullOrEmpty(gameId);

        // 先过滤掉内置预设
        var exportList = presetsToExport.Where(p => !p.IsBuiltin).ToList();
        // An empty input, or one holding only builtin presets, returns false before any dialog is
        // shown, the same result as a cancel.
        if (exportList.Count == 0)
        {
            CubitBarLogger.Store.Warning($"导出取消：无可导出的用户预设 (gameId={gameId})");
            return false;
        }

        var dialog = new SaveFileDialog
        {
            Title = "导出 Cubit.bar 参数预设",
            FileName = $"{SanitizeFilename(gameName)}-presets.cubitpreset",
            DefaultExt = ".cubitpreset",
            Filter = "Cubit.bar 预设文件 (*.cubitpreset)|*.cubitpreset|所有文件 (*.*)|*.*"
        };

        // ShowDialog returns bool?, so both null and false count as a cancel.
        if (dialog.ShowDialog() != true)
        {
            CubitBarLogger.Store.Debug("导出取消（用户未选择路径）");
            return false;
        }

        string filePath = dialog.FileName;
        CubitBarLogger.Store.Info($"导出预设: gameId={gameId}, 共 {exportList.Count} 条 → {filePath}");

        try
        {
            // The GameId written here is what ImportFromPathAsync compares against its target, so
            // a non-null target for another game rejects this file.
            var container = new CubitPresetFile
            {
                Version = SupportedVersion,
                GameId = gameId,
                GameName = gameName,
                ExportedAt = DateTime.Now,
                Presets = exportList
            };

            // 原子写入：先写 .tmp 再替换
            string tmpPath = filePath + ".tmp";
            // The temporary file sits beside the chosen path, so a crash mid-write leaves any
            // earlier file at filePath intact until the move.
            await using (var fs = File.Create(tmpPath))
            {
                await JsonSerializer.SerializeAsync(fs, container, _opts);
                await fs.FlushAsync();
            }

            File.Move(tmpPath, filePath, overwrite: true);

            CubitBarLogger.Store.Info($"预设导出完成: {exportList.Count} 条 → {filePath}");
            return true;
        }
        catch (Exception ex)
        {
            // tmpPath is out of scope in the catch, so the same name is rebuilt from filePath.
            CubitBarLogger.Store.Exception(ex, "预设导出失败: " + filePath);

            // 清理可能残留的临时文件
            try { File.Delete(filePath + ".tmp"); } catch { }

            return false;
        }
    }

    // ==================== 导入 ====================

    /// <summary>
    /// 从用户选择的 .cubitpreset 文件导入预设列表。
    /// 导入的预设会自动生成新 ID、补全当前 gameId，重名时自动加后缀。
    /// </summary>
    public async Task<ImportResult> ImportAsync(
        string targetGameId,
        IReadOnlyList<XmpPreset> existingPresets)
    {
        // 1) 弹 OpenFileDialog 选文件
        var dialog = new OpenFileDialog
        {
            Title = "导入 Cubit.bar 参数预设",
            DefaultExt = ".cubitpreset",
            Filter = "Cubit.bar 预设文件 (*.cubitpreset)|*.cubitpreset|所有文件 (*.*)|*.*"
        };

        if (dialog.ShowDialog() != true)
        {
            CubitBarLogger.Store.Debug("导入取消（用户未选择文件）");
            // A cancel yields Success false with a null ErrorMessage. Every other failure in this
            // class carries a message.
            return Fail(null);
        }

        return await ImportFromPathAsync(dialog.FileName, targetGameId, existingPresets);
    }

    /// <summary>
    /// 从指定路径导入预设文件（核心逻辑，供 <see cref="ImportAsync"/> 和拖放共用）。
    /// </summary>
    public async Task<ImportResult> ImportFromPathAsync(
        string filePath,
        string targetGameId,
        IReadOnlyList<XmpPreset> existingPresets)
    {
        CubitBarLogger.Store.Info($"导入预设文件: {filePath}");

        // 2) 文件大小预检（防止超大文件）
        try
        {
            var fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists)
                return Fail("文件不存在: " + filePath);
            // The limit is 5,242,880 bytes. Example: a 6 MB file reports "6144KB" against
            // "5120KB".
            if (fileInfo.Length > MaxImportFileSizeBytes)
            {
                CubitBarLogger.Store.Warning($"预设文件超过大小限制: {fileInfo.Length / 1024}KB > {MaxImportFileSizeBytes / 1024}KB");
                return Fail($"文件过大（{fileInfo.Length / 1024}KB），最大支持 {MaxImportFileSizeBytes / 1024}KB");
            }
            // An empty file is reported directly rather than as a JSON parse error.
            if (fileInfo.Length == 0)
                return Fail("文件为空");
        }
        catch (Exception ex)
        {
            return Fail("文件访问失败: " + ex.Message);
        }

        // 3) 解析 JSON 容器
        CubitPresetFile? container;
        try
        {
            await using var fs = File.OpenRead(filePath);
            // Missing properties keep the CubitPresetFile defaults. A file with no "version" key
            // gets "1.0" and passes, while a missing "gameId" stays empty and fails below.
            container = await JsonSerializer.DeserializeAsync<CubitPresetFile>(fs, _opts);

            if (container is null)
                return Fail("文件内容为空或 JSON 格式无效");
        }
        catch (JsonException jex)
        {
            CubitBarLogger.Store.Warning("预设文件 JSON 解析失败: " + jex.Message);
            return Fail("文件格式无效（JSON 解析错误）");
        }
        catch (Exception ex)
        {
            CubitBarLogger.Store.Warning("预设文件读取失败: " + ex.Message);
            return Fail("文件读取失败: " + ex.Message);
        }

        // 4) 校验格式版本
        if (string.IsNullOrEmpty(container.Version))
            return Fail("预设文件缺少版本信息，可能已损坏");

        // The comparison is exact and ordinal, so values such as "1" or "1.00" are rejected.
        if (container.Version != SupportedVersion)
        {
            CubitBarLogger.Store.Warning($"预设版本不受支持: {container.Version}（当前仅支持 {SupportedVersion}）");
            return Fail($"预设版本 {container.Version} 不受支持（当前版本: {SupportedVersion}）");
        }

        // 5) 校验 GameId 匹配
        if (string.IsNullOrEmpty(container.GameId))
        {
            CubitBarLogger.Store.Warning("预设文件缺少 GameId，文件可能已损坏");
            return Fail("预设文件缺少游戏标识（GameId），无法确认兼容性");
        }

        // A null targetGameId skips this check, and the copies then keep the file's GameId.
        if (targetGameId is not null && container.GameId != targetGameId)
        {
            CubitBarLogger.Store.Warning($"游戏 ID 不匹配: 文件={container.GameId}, 当前={targetGameId}");
            return Fail(
                $"预设属于游戏「{container.GameName}」（{container.GameId}），" +
                $"与当前游戏（{targetGameId}）不匹配");
        }

        // 6) 构建现有名称集合（仅用户预设参与重名检测）
        var existingNames = existingPresets
            .Where(p => !p.IsBuiltin)
            .Select(p => p.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // 7) 处理每条预设：跳过内置、重新生成 ID、补全 GameId、重名改名
        int skipped = 0;
        int renamed = 0;
        var imported = new List<XmpPreset>();

        // All three skip reasons add to one counter. An entry whose own GameId differs from the
        // container's is still imported, because only emptiness is checked.
        foreach (var src in container.Presets)
        {
            // 跳过内置预设
            if (src.IsBuiltin)
            { skipped++; continue; }

            // 跳过空 GameId 的预设（数据残缺）
            if (string.IsNullOrEmpty(src.GameId))
            { skipped++; continue; }

            // 跳过参数为空的无意义预设
            if (src.Values is null || src.Values.Count == 0)
            {
                CubitBarLogger.Store.Debug($"跳过空值预设: name={src.Name}");
                skipped++; continue;
            }

            // The Id is the first 8 of the 32 hex digits of a new GUID. Values go into a new
            // dictionary so the import does not share the source's instance. CreatedAt is reset,
            // and Name is set after renaming.
            var newPreset = new XmpPreset
            {
                Id = Guid.NewGuid().ToString("N")[..8],
                GameId = targetGameId ?? container.GameId,   // 以当前游戏为准
                IsBuiltin = false,
                CreatedAt = DateTime.Now,
                Notes = src.Notes,
                Values = new Dictionary<string, string>(src.Values)
            };

            // 重名处理：追加 "(导入)" 后缀
            string name = string.IsNullOrWhiteSpace(src.Name) ? "未命名预设" : src.Name.Trim();
            // The set compares ignoring case. Example: with "Night" existing, an imported "night"
            // becomes "night (导入)". If two imported entries are both named "A" and "A" exists,
            // they become "A (导入)" and then "A (导入 HHmmss)" from the clock.
            if (existingNames.Contains(name))
            {
                string newName = name + " (导入)";
                if (existingNames.Contains(newName))
                    newName = $"{name} (导入 {DateTime.Now:HHmmss})";
                name = newName;
                renamed++;
                CubitBarLogger.Store.Debug($"预设重命名: \"{src.Name}\" → \"{name}\"");
            }
            newPreset.Name = name;
            existingNames.Add(name);   // 批量导入时防止彼此重名

            imported.Add(newPreset);
        }

        CubitBarLogger.Store.Info(
            $"导入完成: {imported.Count} 条已准备, 跳过 {skipped} 条, 重命名 {renamed} 条" +
            $" (源: {container.GameName}, 导出时间: {container.ExportedAt:yyyy-MM-dd HH:mm})");

        // Success is true even when every entry was skipped and Imported is empty.
        return new ImportResult
        {
            Success = true,
            Imported = imported,
            SkippedCount = skipped,
            RenamedCount = renamed
        };
    }

    // ==================== 辅助 ====================

    /// <summary>
    /// 构建导入失败的结果对象。
    /// </summary>
    private static ImportResult Fail(string? message) => new()
    {
        Success = false,
        ErrorMessage = message
    };

    /// <summary>
    /// 安全化文件名：将非法字符替换为下划线。
    /// </summary>
    private static string SanitizeFilename(string name)
    {
        // A blank name gives "presets", so the export default becomes
        // "presets-presets.cubitpreset".
        if (string.IsNullOrWhiteSpace(name)) return "presets";
        var invalid = Path.GetInvalidFileNameChars();
        // Characters from Path.GetInvalidFileNameChars become '_'. Example: "A/B" becomes "A_B".
        // The result is cut to its first 60 characters.
        var safe = string.Concat(name.Select(c => invalid.Contains(c) ? '_' : c));
        return safe.Length > 60 ? safe[..60] : safe;
    }
}
