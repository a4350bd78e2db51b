/*
 * Loads and saves the config file. LoadOrCreateAsync always returns a normalized config: either
 * the parsed file or a default. On cancellation or an I/O error it returns a default and leaves
 * the file alone. On any other failure it copies the bad file aside under a timestamped name and
 * writes defaults over it. SaveAsync normalizes before serializing, so the file holds the clamped
 * form.
 */
using System.IO;
using System.Text.Json;

namespace BRINOTRO.LocMind.Core;

/// <summary>LocMind 配置读写（原子写）。</summary>
public static class LocMindConfigStore
{
    /// <summary>读取配置；文件缺失/损坏返回默认配置并回写。</summary>
    public static async Task<LocMindConfig> LoadOrCreateAsync(CancellationToken ct = default)
    {
        LocMindPaths.Ensure();

        try
        {
            var json = await AtomicFile.ReadAllTextOrNullAsync(LocMindPaths.ConfigFile, ct).ConfigureAwait(false);
            // Whitespace-only content and a JSON literal null both fall through to the default
            // path below, without a backup copy.
            if (!string.IsNullOrWhiteSpace(json))
            {
                var cfg = JsonSerializer.Deserialize<LocMindConfig>(json, AtomicFile.JsonOptions);
                if (cfg is not null)
                {
                    cfg.Normalize();

                    // 规范化改写过旧格式路径时立即回写一次。
                    if (cfg.LegacyPathsRewritten)
                    {
                        try
                        {
                            // If this save fails, the file still holds the old paths, so the next
                            // load rewrites them and tries to save again.
                            await SaveAsync(cfg, ct).ConfigureAwait(false);
                        }
                        catch
                        {
                            // 改写回写失败不影响本次运行；下一次保存再补上。
                        }
                    }

                    return cfg;
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException)
        {
            // 读取被取消或暂时无法访问时保留原文件，仅返回内存中的默认配置。
            LmLog.Warn("配置读取失败，暂用默认配置且不覆盖原文件", ex);
            // Returned without saving, so a file that is briefly locked or a cancelled read never
            // gets replaced by defaults.
            var transient = CreateDefault();
            transient.Normalize();
            return transient;
        }
        catch (Exception ex)
        {
            LmLog.Warn("配置解析失败，使用默认配置并备份原文件", ex);
            try
            {
                if (File.Exists(LocMindPaths.ConfigFile))
                {
                    // The timestamp has one-second resolution and overwrite is true, so two
                    // failures in the same second share one backup file.
                    File.Copy(LocMindPaths.ConfigFile, LocMindPaths.ConfigFile + $".corrupt-{DateTime.Now:yyyyMMddHHmmss}", true);
                }
            }
            catch
            {
                // ignore
            }
        }

        // Reached when the file is missing or empty, when it deserializes to null, or after the
        // parse-failure backup above.
        var fresh = CreateDefault();
        fresh.Normalize();
        try
        {
            // Exceptions here are swallowed, including cancellation through ct, so the caller
            // still gets the in-memory defaults.
            await SaveAsync(fresh, ct).ConfigureAwait(false);
        }
        catch
        {
            // 文件系统异常下仍返回内存中的默认配置。
        }

        return fresh;
    }

    /// <summary>默认配置。</summary>
    public static LocMindConfig CreateDefault() => new()
    {
        ModelsRoot = LocMindPaths.ModelsDir,
    };

    /// <summary>保存配置。</summary>
    public static async Task SaveAsync(LocMindConfig cfg, CancellationToken ct = default)
    {
        // Normalizes the caller's own instance, so the object passed in is changed as well as the
        // saved JSON.
        cfg.Normalize();
        var json = JsonSerializer.Serialize(cfg, AtomicFile.JsonOptions);
        await AtomicFile.WriteAllTextAsync(LocMindPaths.ConfigFile, json, ct).ConfigureAwait(false);
    }
}
