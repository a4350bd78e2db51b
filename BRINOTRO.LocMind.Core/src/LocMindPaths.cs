/*
 * Resolves one writable data root under the local application data folder and derives every
 * storage path from it. Resolution runs once, when the static fields first initialise, and may
 * move an older data directory into the new location. The outcome (root, moved or fallback flag,
 * and a note) is held in a single state value that the public properties read. Path rewriting,
 * expansion, containment checks, file-name cleanup, free-space lookup and shell helpers all work
 * on top of that root.
 */
namespace BRINOTRO.LocMind.Core;

public sealed record RuntimeUpdateCheck(
    bool HasUpdate,
    string LatestTag,
    string CurrentVersion,
    string ReleaseName);

/// <summary>
/// 统一的应用私有数据目录。LocMind 的一切可写资产（本地模型、运行时、下载缓存、
/// 日志、配置）都收敛到 %LOCALAPPDATA%\BRINOTRO\LocMind，绝不在安装目录创建任何文件。
/// </summary>
public static class LocMindPaths
{
    private const string FolderName = "LocMind";
    private const string LegacyFolderName = "LocalMind";

    private static readonly string LocalAppData =
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>旧数据目录（%LOCALAPPDATA%\BRINOTRO\LocalMind），继续用于向 LocMind 迁移。</summary>
    public static string LegacyRoot { get; } = Path.Combine(LocalAppData, "BRINOTRO", LegacyFolderName);

    /// <summary>
    /// Static initialisers run in textual order, so this must come after LocalAppData and
    /// LegacyRoot, which ResolveRoot reads, and before the directory properties below, which read
    /// Root.
    /// </summary>
    private static readonly RootState State = ResolveRoot();

    /// <summary>解析 LocMind 数据根目录；若检测到旧目录则整体迁移，并写入提示信息。</summary>
    public static string Root => State.Root;

    /// <summary>是否已经完成旧目录 → 新目录的自动迁移。</summary>
    public static bool MigrationMoved => State.Moved;

    /// <summary>迁移失败（旧目录被占用等）时为 true，本次继续使用旧路径。</summary>
    public static bool UsingLegacyFallback => State.Legacy;

    /// <summary>
    /// Human-readable outcome of resolution; null only when no legacy directory existed and nothing
    /// failed.
    /// </summary>
    public static string? MigrationNote => State.Note;

    /// <summary>
    /// These are computed from Root once and never change, so a fallback to the legacy root also
    /// places every subdirectory under it.
    /// </summary>
    public static string ModelsDir { get; } = Path.Combine(Root, "models");
    public static string RuntimeRoot { get; } = Path.Combine(Root, "runtime");
    public static string DownloadsDir { get; } = Path.Combine(Root, "downloads");
    public static string LogsDir { get; } = Path.Combine(Root, "logs");
    public static string ConfigFile { get; } = Path.Combine(Root, "config.json");
    public static string LibraryIndexFile { get; } = Path.Combine(Root, "library.json");
    public static string SecretsDir { get; } = Path.Combine(Root, "secrets");

    private readonly record struct RootState(string Root, bool Moved, bool Legacy, string? Note);

    /// <summary>
    /// Four outcomes: no legacy directory gives the new root; a non-empty new directory is kept and
    /// the legacy one is left alone; otherwise the legacy directory is moved; a failed delete or
    /// move keeps the legacy root and sets Legacy.
    /// </summary>
    private static RootState ResolveRoot()
    {
        var current = Path.Combine(LocalAppData, "BRINOTRO", FolderName);
        var legacy = LegacyRoot;
        try
        {
            if (Directory.Exists(legacy))
            {
                var currentExists = Directory.Exists(current);
                if (currentExists && Directory.EnumerateFileSystemEntries(current).Any())
                {
                    // 两个目录都存在且新目录非空：绝不合并/覆盖，两份数据各自留存。
                    return new RootState(current, false, false,
                        $"检测到旧目录 {legacy}；新目录已有数据，未合并旧目录");
                }

                // Directory.Move needs a destination that does not exist, so an empty new
                // directory must be removed first.
                if (currentExists)
                {
                    // 仅是一个空的新目录，移除后即可原子迁移。
                    try { Directory.Delete(current); }
                    catch (Exception delEx) when (delEx is IOException or UnauthorizedAccessException)
                    {
                        return new RootState(legacy, false, true,
                            $"新旧目录并存且无法合并，继续使用 {legacy}：{delEx.Message}");
                    }
                }

                try
                {
                    Directory.Move(legacy, current);
                    return new RootState(current, true, false, $"数据目录已迁移：{legacy} → {current}");
                }
                catch (Exception moveEx) when (moveEx is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    // 旧目录被占用（模型运行中等）：本次继续用旧目录，绝不丢数据。
                    return new RootState(legacy, false, true,
                        $"旧数据目录被占用，本次继续使用 {legacy}：{moveEx.Message}");
                }
            }
            // Reached only when no legacy directory exists.
            return new RootState(current, false, false, null);
        }
        catch (Exception ex)
        {
            // Catches failures outside the inner handlers, such as enumerating the new directory,
            // and still returns the default root.
            return new RootState(current, false, false, $"数据目录解析失败，使用默认目录：{ex.Message}");
        }
    }

    /// <summary>
    /// 把用户设置里指向旧 LocalMind 根目录的路径改写到新根目录，保证迁移后所有存量绝对路径
    /// （模型、运行时、下载等）仍可用；非旧根目录下的外部路径原样保留。
    /// </summary>
    public static string RewriteLegacyPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return path!;
        }

        // After a fallback Root equals LegacyRoot, so stored legacy paths are already correct.
        if (string.Equals(Root, LegacyRoot, StringComparison.OrdinalIgnoreCase))
        {
            return path; // 并未迁移到新目录，旧路径仍然有效
        }

        // The path is expanded only for matching; a path outside the legacy root is returned in
        // its original unexpanded form.
        var expanded = Expand(path);
        if (string.Equals(expanded, LegacyRoot, StringComparison.OrdinalIgnoreCase))
        {
            return Root;
        }

        // The trailing separator keeps a sibling such as LocalMind2 from counting as inside the
        // legacy root.
        var prefix = LegacyRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // For example, with the legacy root at C:\Data\BRINOTRO\LocalMind, the path
        // C:\Data\BRINOTRO\LocalMind\models\a.gguf keeps models\a.gguf and gets it joined onto
        // Root.
        return expanded.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(Root, expanded[prefix.Length..])
            : path;
    }

    /// <summary>幂等地创建 LocMind 运行所需的全部可写目录（绝不写入 AppContext.BaseDirectory）。</summary>
    public static void Ensure()
    {
        // CreateDirectory does nothing for an existing directory, so repeated calls are harmless;
        // config.json and library.json are files and need only Root.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(ModelsDir);
        Directory.CreateDirectory(RuntimeRoot);
        Directory.CreateDirectory(DownloadsDir);
        Directory.CreateDirectory(LogsDir);
        Directory.CreateDirectory(SecretsDir);
    }

    /// <summary>展开环境变量并解析为绝对路径；空输入原样返回。</summary>
    public static string Expand(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return path!;
        }

        // Surrounding whitespace and double quotes are stripped before variables such as
        // %LOCALAPPDATA% are expanded.
        var expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
        try
        {
            return Path.GetFullPath(expanded);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // If the path cannot be resolved to a full path, the expanded but unresolved text is
            // returned.
            return expanded;
        }
    }

    /// <summary>判断 candidate 是否位于 root 之内。</summary>
    public static bool IsUnder(string? candidate, string root)
    {
        if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        var fullCandidate = Path.GetFullPath(candidate);
        // Because of the trailing separator, root itself is not counted as under root; only
        // entries below it are.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        return fullCandidate.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>把任意显示名规范化为可作为安全存储文件名的字符串。</summary>
    public static string SafeFileName(string? name)
    {
        // GetFileName drops any directory part. For example, "  my  model?.gguf" becomes "my
        // model_.gguf" after replacement, whitespace collapsing and trimming.
        var fileName = Path.GetFileName(string.IsNullOrWhiteSpace(name) ? "model.gguf" : name);
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            fileName = fileName.Replace(invalid, '_');
        }

        fileName = System.Text.RegularExpressions.Regex.Replace(fileName, @"\s+", " ").Trim();
        if (fileName.Length == 0)
        {
            fileName = "model.gguf";
        }

        // Truncation can cut off the extension of a long name.
        return fileName.Length <= 180 ? fileName : fileName[..180];
    }

    /// <summary>所在盘的可用字节数；无法判定时返回 0。</summary>
    public static long GetFreeBytes(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // A result of 0 means either no free space or that it could not be determined; callers
            // cannot tell these apart.
            return string.IsNullOrEmpty(root) ? 0 : new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>若目录存在且为空则删除。</summary>
    public static void PruneEmpty(string path)
    {
        try
        {
            // Only an empty directory is deleted, so no contained file is ever removed.
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
            }
        }
        catch
        {
            // 目录清理失败不影响主流程。
        }
    }

    /// <summary>在资源管理器中打开目录（会按需创建）。</summary>
    public static void OpenFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            // With UseShellExecute, starting a directory path opens it in the shell's default
            // handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch
        {
            // 打开目录失败不影响主流程。
        }
    }

    /// <summary>在资源管理器中定位并选中指定文件；文件不存在时退而打开其父目录。</summary>
    public static void RevealFile(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{filePath}\"",
                    UseShellExecute = true
                });
                return;
            }

            // A missing file falls back to its parent folder, which OpenFolder creates if needed.
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                OpenFolder(directory);
            }
        }
        catch
        {
            // 打开资源管理器失败不影响主流程。
        }
    }
}
